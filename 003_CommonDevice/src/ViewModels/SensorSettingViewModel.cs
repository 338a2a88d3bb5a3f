/*
 * Shows and edits the settings of one sensor slot. The constructor reads the slot's current
 * SensorConfig through SensorHelper, and every later user edit is written straight back into that
 * same object, followed by HasSettingChanged on the device. Most getters compute their values from
 * _sensor and _slot on each read, so every setter raises PropertyChanged for each property that
 * depends on it. The config's packed alarm types are split into five AlarmSettingViewModel
 * instances. When one of the four level alarms (types 3 to 6) changes, ResolveAlarmLimits narrows
 * each alarm's Minimum and Maximum so that their thresholds stay in order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using CommonDevice.Views;
using Language.ResX;
using Xamarin.Forms;

namespace CommonDevice.ViewModels
{
	public class SensorSettingViewModel : INotifyPropertyChanged
	{
		/// <summary>
		/// A null slot makes the view model inert: the sensor is hidden, empty option lists are
		/// shown, and every setter returns early.
		/// </summary>
		private ISensorSlot _slot;
		private IDevice _device;
		SensorConfig _sensor;
		/// <summary>
		/// Cached response factor in display units. A gas change resets it to that gas's value, the
		/// setter stores user edits in it, and the getter overwrites it whenever the factor is
		/// fixed.
		/// </summary>
		double _ResponseFactor;

		public SensorSettingViewModel(ISensorSlot slot, IDevice device)
		{
			_slot = slot;
			_device = device;
			if (_slot != null)
			{
				// SlotNumber counts from 1 but GetSlotCurrentSensor takes an index from 0, so slot
				// 1 reads index 0.
				_sensor = SensorHelper.GetSlotCurrentSensor (_device, _slot.SlotNumber - 1);
				if (_sensor != null)
				{
					// Stored in hundredths, so 125 shows as 1.25.
					_ResponseFactor = _sensor.ResponseFactor / 100.0;
				}
			}
			else
			{
				_sensor = null;
			}

			// Runs after _sensor is assigned, because the alarm models read its AlarmTypes and
			// hold the same SensorConfig.
			CreateAlarmContent ();
		}

		public bool SensorVisible
		{
			get
			{
				return _slot != null;
			}
		}

		public bool HasGasTable
		{
			get
			{
				if (SelectedSensor == null)
				{
					return false;
				}
				// SelectedSensor is non-null only when _sensor exists and its SensorType matches
				// one of the slot's options, so _sensor is known to be set here.
				return _sensor.hasGasTable;
			}
		}

		public List<IGasDefinition> GasOptions
		{
			get
			{
				if (SelectedSensor == null || !(SelectedSensor is IGasSensorDefinition))
				{
					return new List<IGasDefinition>();
				}
				
				return (SelectedSensor as IGasSensorDefinition).GasOptions;
			}
		}

		public IGasDefinition SelectedGas
		{
			get
			{
				if (_sensor != null && _sensor.SensorDefinition != null && _sensor.SensorDefinition is IGasSensorDefinition)
				{
					return _sensor.Gas;
				}
				return null;
			}
			set
			{
				if (_sensor != null && _sensor.SensorDefinition != null && _sensor.SensorDefinition is IGasSensorDefinition)
				{
					// Gases are compared by ID, so re-picking the current gas neither marks a
					// change nor resets the factor.
					if (_sensor.Gas == null || _sensor.Gas.ID != value.ID)
					{
						_sensor.Gas = value;
						_sensor.HasSettingChanged(_device);
						// Choosing a gas replaces any edited factor with the gas's default value.
						_ResponseFactor = value.ResponseFactor;

						OnPropertyChanged("SelectedGasLabel");
						OnPropertyChanged("ResponseFactor");
						OnPropertyChanged("ResponseFactorString");
						OnPropertyChanged("FixedResponseFactor");
						OnPropertyChanged("EdittableResponseFactor");
					}
				}
			}
		}

		public string SelectedGasLabel
		{
			get
			{
				if (SelectedGas == null)
				{
					return "";
				}
				return SelectedGas.Label;
			}
		}

		public string SensorNumberLabel
		{
			get
			{
				if (_slot == null)
				{
					return "";
				}
				// For slot 2 this gives the localized sensor word followed by " 2".
				return AppResources.Sensor + " " + _slot.SlotNumber.ToString();
			}
		}

		public bool IsSingleSensorOption
		{
			get
			{
				if (_slot == null)
				{
					return true;
				}
				// With zero or one optional sensor there is nothing to pick, so the chooser is
				// treated as single.
				return _slot.OptionalSensors.Count < 2;
			}
		}

		public List<ISensorDefinition> SensorOptions
		{
			get
			{
				if (_slot == null)
				{
					return new List<ISensorDefinition>();
				}
				return _slot.OptionalSensors;
			}
		}

		public ISensorDefinition SelectedSensor
		{
			get
			{
				if (_sensor == null)
				{
					return null;
				}
				if (_slot == null)
				{
					return null;
				}
				// SensorType is cast to long to match the definition IDs. The result is null when
				// the configured type is not among the slot's options.
				return _slot.OptionalSensors.FirstOrDefault (f => f.ID == (long)_sensor.SensorType);
			}
			set
			{
				if (_slot == null)
				{
					return;
				}
				Log.Debug ("User has Selected Sensor for slot " + _slot.SlotNumber.ToString() + " as " + (value?.Label));

				// Only a different type resets the config. Re-selecting the current type just
				// raises the notifications below.
				if (_sensor != null && (long)_sensor.SensorType != value.ID)
				{
					ISensorDefinition currentSensor = _slot.OptionalSensors.FirstOrDefault (f => f.ID == (long)_sensor.SensorType);
					ISensorDefinition newSensor = _slot.OptionalSensors.FirstOrDefault (f => f.ID == value.ID);
					Log.Debug ("ResetSensor " + _slot.SlotNumber.ToString());
					// ResetSensor receives both definitions looked up from the slot. currentSensor
					// is null if the old type is not offered.
					_sensor.ResetSensor(_device, currentSensor, newSensor);
					_sensor.HasSettingChanged(_device);
					// Clears the cached unit list so UnitsChoices is rebuilt for the new sensor's
					// options.
					RecreateContent(true);
				}

				// Raised whether or not the type changed, so all dependent bindings refresh.
				OnPropertyChanged("SelectedSensorLabel");

				OnPropertyChanged("UnitsChoices");
				OnPropertyChanged("SelectedUnits");
				OnPropertyChanged("Units");
				OnPropertyChanged("CanChangeUnits");
				OnPropertyChanged("CantChangeUnits");

				OnPropertyChanged ("HasGasTable");
				OnPropertyChanged("GasOptions");
				OnPropertyChanged("SelectedGas");
				OnPropertyChanged("SelectedGasLabel");
				OnPropertyChanged("ResponseFactor");
				OnPropertyChanged("ResponseFactorString");
				OnPropertyChanged("FixedResponseFactor");
				OnPropertyChanged("EdittableResponseFactor");

				OnPropertyChanged("ShowAlarms");
			}
		}

		void RecreateContent(bool relayout)
		{
			UpdateAlarmContent();
			// Clearing choices forces UnitsChoices to rebuild on its next read.
			choices = null;
		}

		public string SelectedSensorLabel
		{
			get
			{
				var s = SelectedSensor;
				if (s == null)
				{
					return "";
				}
				return s.Label;
			}
		}

		public AlarmSettingViewModel Alarm1 { get; set; }
		public AlarmSettingViewModel Alarm2 { get; set; }
		public AlarmSettingViewModel Alarm3 { get; set; }
		public AlarmSettingViewModel Alarm4 { get; set; }
		public AlarmSettingViewModel Alarm5 { get; set; }


		public bool CantChangeSensor
		{
			get
			{
				if (_slot == null)
				{
					return true;
				}
				if (_device == null)
				{
					return true;
				}

                // Devices with a fixed sensor and users below Admin level get a read-only sensor
                // picker. A missing slot or device also locks it.
                return _device.IsFixedSensor || (ComplianceData.Globals.AccessLevel < ComplianceData.Password.PasswordUses.Admin);
			}
		}

		public bool CanChangeSensor
		{
			get
			{
				return !CantChangeSensor;
			}
		}

		public bool CantChangeUnits
		{
			get
			{
				return !CanChangeUnits;
			}
		}

		public bool CanChangeUnits
		{
			get
			{
				if (SelectedSensor == null)
				{
					return false;
				}
				return SelectedSensor.UnitsOptions.Length > 1;
			}
		}


		public UnitsChoice SelectedUnits
		{
			get
			{
				if (_sensor == null)
				{
					return null;
				}
				// The choice is matched by enum value within the cached list, and is null when the
				// config's units are not offered.
				return UnitsChoices.FirstOrDefault(f => f.SensorUnits == _sensor.Units);
			}
			set
			{
				if (_sensor == null)
				{
					return;
				}
				if (_sensor.Units != value.SensorUnits)
				{
					_sensor.Units = value.SensorUnits;
					_sensor.HasSettingChanged(_device);
					OnPropertyChanged("Units");

					RecreateContent(false);
				}
			}
		}

		public bool FixedResponseFactor
		{
			get
			{
				if (SelectedGas == null)
				{
					return false;
				}
				// When a gas table exists, exactly one of FixedResponseFactor and
				// EdittableResponseFactor is true. Without a table, or without a gas, both are
				// false.
				return (HasGasTable && SelectedGas.isFixedCF);
			}
		}

		public bool EdittableResponseFactor
		{
			get
			{
				if (SelectedGas == null)
				{
					return false;
				}
				return (HasGasTable && !SelectedGas.isFixedCF);
			}
		}

		public string ResponseFactorString
		{
			get
			{
				if (SelectedGas != null)
				{
					// Shows the gas's default factor to one decimal place, not the cached edited
					// value.
					return SelectedGas.ResponseFactor.ToString("F1");
				}
				return "";
			}
		}

		public double ResponseFactor
		{
			get
			{
				if (SelectedGas != null)
				{
					if (FixedResponseFactor)
					{
						// We must always return the original CF-value if it is a fixed CF sensor
						//    This is the case also if there is a table, the unit should display the original CF-value
						_ResponseFactor = SelectedGas.ResponseFactor;
					}
				}
				return _ResponseFactor;
			}
			set
			{
				// If the factor is fixed, the write is ignored: the cache snaps back to the gas
				// value and nothing is marked as changed.
				if (_ResponseFactor != value)
				{
					if (SelectedGas != null)
					{
						if (FixedResponseFactor)
						{
							_ResponseFactor = SelectedGas.ResponseFactor;
						}
						else
						{
							_ResponseFactor = value;
							// Stored as a whole number of hundredths, so 1.25 becomes 125. Any
							// finer fraction is rounded to the nearest hundredth.
							_sensor.ResponseFactor = (uint)Math.Round(_ResponseFactor * 100);
							_sensor.HasSettingChanged(_device);
						}
					}
				}
			}
		}

		private List<UnitsChoice> choices;

		public List<UnitsChoice> UnitsChoices
		{
			get
			{
				// Built lazily once per sensor selection, with labels taken from each SensorUnits
				// value's description.
				if (choices == null)
				{
					choices = new List<UnitsChoice>();
					if (SelectedSensor != null)
					{
						foreach (var u in SelectedSensor.UnitsOptions)
						{
							choices.Add(new UnitsChoice() { SensorUnits = u, Label = u.GetDescription<SensorUnits>() });
						}
					}
				}
				return choices;
			}
		}

		public string Units
		{
			get
			{
				// When units are selectable this shows the chosen list label. Otherwise it shows
				// the definition's fixed units text.
				if (CanChangeUnits)
				{
					return SelectedUnits?.Label;
				}
				else
				{
					return SelectedSensor?.Units;
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			// Copying the delegate first keeps a handler removed between the null check and the
			// call from causing a null invocation.
			var changed = PropertyChanged;
			if (changed == null)
				return;

			changed(this, new PropertyChangedEventArgs(propertyName));
		}

		public bool ShowAlarms
		{
			get
			{
				if (_slot == null)
				{
					return false;
				}
				if (_sensor == null)
				{
					return false;
				}
				// A SensorType of 0, or a definition whose AlarmType is 0, hides the whole alarm
				// section.
				if (_sensor.SensorType == 0)
				{
					return false;
				}
				var sensorDef = _slot.OptionalSensors.FirstOrDefault (f => f.ID == (long)_sensor.SensorType);
				if (sensorDef == null || sensorDef.AlarmType == 0)
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// A new sensor or units brings new alarm types and limits, so the alarm models are made
		/// again.
		/// </summary>
		void UpdateAlarmContent()
		{
			CreateAlarmContent();
			OnPropertyChanged("Alarm1");
			OnPropertyChanged("Alarm2");
			OnPropertyChanged("Alarm3");
			OnPropertyChanged("Alarm4");
			OnPropertyChanged("Alarm5");
		}

		private void CreateEmptyAlarmModels()
		{
			// These placeholder models have alarm type 0. They are not subscribed to AlarmChanged,
			// so ResolveAlarmLimits is never reached from them.
			Alarm1 = new AlarmSettingViewModel(0, 0, _sensor, _device);
			Alarm2 = new AlarmSettingViewModel(1, 0, _sensor, _device);
			Alarm3 = new AlarmSettingViewModel(2, 0, _sensor, _device);
			Alarm4 = new AlarmSettingViewModel(3, 0, _sensor, _device);
			Alarm5 = new AlarmSettingViewModel(4, 0, _sensor, _device);
		}

		void CreateAlarmContent()
		{
			if (_slot == null || _sensor == null)
			{
				CreateEmptyAlarmModels();
				return;
			}

			var sensorDef = _slot.OptionalSensors.FirstOrDefault (f => f.ID == (long)_sensor.SensorType);
			if (sensorDef == null)
			{
				CreateEmptyAlarmModels();
				return;
			}

			// Three bits per alarm, with Alarm1 in the lowest bits. For example, 35 (0x23) gives
			// Alarm1 type 35&7 = 3, then 35>>3 = 4 gives Alarm2 type 4, and the rest get 0.
			var alarmTypes = _sensor.AlarmTypes;
			Alarm1 = new AlarmSettingViewModel(0, alarmTypes & 0x07, _sensor, _device);
			alarmTypes >>= 3;
			Alarm2 = new AlarmSettingViewModel(1, alarmTypes & 0x07, _sensor, _device);
			alarmTypes >>= 3;
			Alarm3 = new AlarmSettingViewModel(2, alarmTypes & 0x07, _sensor, _device);
			alarmTypes >>= 3;
			Alarm4 = new AlarmSettingViewModel(3, alarmTypes & 0x07, _sensor, _device);
			alarmTypes >>= 3;
			Alarm5 = new AlarmSettingViewModel(4, alarmTypes & 0x07, _sensor, _device);
			alarmTypes >>= 3;

			Alarm1.AlarmChanged += Alarm1_AlarmChanged;
			Alarm2.AlarmChanged += Alarm2_AlarmChanged;
			Alarm3.AlarmChanged += Alarm3_AlarmChanged;
			Alarm4.AlarmChanged += Alarm4_AlarmChanged;
			Alarm5.AlarmChanged += Alarm5_AlarmChanged;

			// ResolveAlarmLimits looks up the level alarms in this list by their type.
			models = new List<AlarmSettingViewModel> ();
			models.Add (Alarm1);
			models.Add(Alarm2);
			models.Add(Alarm3);
			models.Add(Alarm4);
			models.Add(Alarm5);
		}

		void Alarm1_AlarmChanged(AlarmSettingViewModel m)
		{
			Log.Debug("Alarm changed type: " + m.Label + " Value: " + m.Value.Value.ToString("F2"));
			// Only types 3 to 6, the four level alarms that ResolveAlarmLimits handles, rearrange
			// the limits. Other alarm types are only logged.
			if (m.AlarmType > 2 && m.AlarmType < 7)
			{
				ResolveAlarmLimits();
			}
		}
		void Alarm2_AlarmChanged(AlarmSettingViewModel m)
		{
			Log.Debug("Alarm changed type: " + m.Label + " Value: " + m.Value.Value.ToString("F2"));
			if (m.AlarmType > 2 && m.AlarmType < 7)
			{
				ResolveAlarmLimits();
			}
		}
		void Alarm3_AlarmChanged(AlarmSettingViewModel m)
		{
			Log.Debug("Alarm changed type: " + m.Label + " Value: " + m.Value.Value.ToString("F2"));
			if (m.AlarmType > 2 && m.AlarmType < 7)
			{
				ResolveAlarmLimits();
			}
		}
		void Alarm4_AlarmChanged(AlarmSettingViewModel m)
		{
			Log.Debug("Alarm changed type: " + m.Label + " Value: " + m.Value.Value.ToString("F2"));
			if (m.AlarmType > 2 && m.AlarmType < 7)
			{
				ResolveAlarmLimits();
			}
		}
		void Alarm5_AlarmChanged(AlarmSettingViewModel m)
		{
			Log.Debug("Alarm changed type: " + m.Label + " Value: " + m.Value.Value.ToString("F2"));
			if (m.AlarmType > 2 && m.AlarmType < 7)
			{
				ResolveAlarmLimits();
			}
		}

		private List<AlarmSettingViewModel> models;
		/// <summary>
		/// An upward pass (lowLow, low, high, highHigh) sets each Minimum from the nearest enabled
		/// value below it. A downward pass then sets each Maximum from the nearest enabled value
		/// above it. With bounds 0–100 and values 5, 10, 50, 80, the ranges become: low 5–50, high
		/// 10–80, highHigh 50–100, and lowLow up to 10.
		/// </summary>
		private void ResolveAlarmLimits()
		{
			var lowLowModel = models.FirstOrDefault(f => f.AlarmType == 5);
			var lowModel = models.FirstOrDefault(f => f.AlarmType == 3);
			var highModel = models.FirstOrDefault(f => f.AlarmType == 4);
			var highHighModel = models.FirstOrDefault(f => f.AlarmType == 6);

			// The outer bounds start from the config's alarm minimum and its maximum.
			double min = _sensor.AlarmMinimum;
			double max = _sensor.Maximum;
			// The lowLow alarm's own Minimum is never set here. Its value only seeds the lower
			// bound for the alarms above it.
			if (lowLowModel != null && lowLowModel.ShowAlarm)
			{
				if (lowLowModel.IsEnabled)
				{
					min = lowLowModel.Value.Value;
				}
			}
			// A hidden alarm is skipped entirely. A shown but disabled alarm gets its limit but
			// passes the current bound on unchanged.
			if (lowModel != null && lowModel.ShowAlarm)
			{
				lowModel.Minimum = min;
				if (lowModel.IsEnabled)
				{
					min = lowModel.Value.Value;
				}
			}
			if (highModel != null && highModel.ShowAlarm)
			{
				highModel.Minimum = min;
				if (highModel.IsEnabled)
				{
					min = highModel.Value.Value;
				}
			}
			if (highHighModel != null && highHighModel.ShowAlarm)
			{
				// The highHigh alarm is the top of the upward pass. From here the Maximum bounds
				// are propagated back down.
				highHighModel.Maximum = max;
				highHighModel.Minimum = min;
				if (highHighModel.IsEnabled)
				{
					max = highHighModel.Value.Value;
				}
			}
			if (highModel != null && highModel.ShowAlarm)
			{
				highModel.Maximum = max;
				if (highModel.IsEnabled)
				{
					max = highModel.Value.Value;
				}
			}
			if (lowModel != null && lowModel.ShowAlarm)
			{
				lowModel.Maximum = max;
				if (lowModel.IsEnabled)
				{
					max = lowModel.Value.Value; 
				}
			}
			if (lowLowModel != null && lowLowModel.ShowAlarm)
			{
				lowLowModel.Maximum = max;
			}
			if (lowLowModel != null && lowLowModel.ShowAlarm)
			{
				Log.Debug("Lowlow limits: " + lowLowModel.Minimum.ToString("F2") + " - " + lowLowModel.Maximum.ToString("F2"));
			}
			if (lowModel != null && lowModel.ShowAlarm)
			{
				Log.Debug("Low limits: " + lowModel.Minimum.ToString("F2") + " - " + lowModel.Maximum.ToString("F2"));
			}
			if (highModel != null && highModel.ShowAlarm)
			{
				Log.Debug("High limits: " + highModel.Minimum.ToString("F2") + " - " + highModel.Maximum.ToString("F2"));
			}
			if (highHighModel != null && highHighModel.ShowAlarm)
			{
				Log.Debug("HighHigh limits: " + highHighModel.Minimum.ToString("F2") + " - " + highHighModel.Maximum.ToString("F2"));
			}
		}

		/// <summary>
		/// Builds an AlarmSetting view for one alarm index and type, bound to the given config and
		/// this device.
		/// </summary>
		ContentView CreateAlarmView(int alarm, int alarm_type, SensorConfig sensorConfig)
		{
			return new AlarmSettingView(alarm, alarm_type, sensorConfig, _device);
		}

	}

	/// <summary>
	/// Pairs a SensorUnits value with its display label for the units picker.
	/// </summary>
	public class UnitsChoice
	{
		public SensorUnits SensorUnits { get; set; }
		public string Label { get; set; }
	}
}
