/*
 * Exposes the device's expiry, sensor filter and bump settings as bindable properties for a
 * settings page. Expiry and filter messages are fetched once in the constructor, while bump
 * settings are fetched from the device again on each access. Most getters copy the message value
 * into a backing field and fall back to that field when the message is null. Setters store the
 * value through SetProperty with a callback that writes it into the message and calls
 * HasSettingChanged with the device. Two EditValueModel editors for sensor slots 0 and 1 read and
 * write per-sensor filter values, and they are rebuilt when a slot's sensor is reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonComms;
using CommonDevice;
using CommonDevice.ViewModels;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceInterfaces;
using Language.ResX;
using Xamarin.Forms;

namespace PDMPRO.ViewModels
{
	/// <summary>
	/// View model to support bump and calibration settings page
	/// </summary>
	public class BumpAndCalibrationViewModel : BaseViewModel
	{
		/// <summary>
		/// Fetched once in the constructor, so a null message stays null for the life of the view
		/// model and its properties then only use their backing fields.
		/// </summary>
		private FilterConfig _filterConfig = null;
		private ExpiryConfig _expiryConfig = null;
		private IDevice _device = null;
		/// <summary>
		/// These backing fields hold the last value read or written, and the getters return them
		/// when the matching message is null.
		/// </summary>
		private bool _EnableBumpExpiry = false;
		private bool _EnableCalExpiry = false;
		private ushort _BumpExpiryInterval;
		private ushort _CalExpiryInterval;
		private byte _CalExpiryWarning;
		private byte _BumpExpiryWarning;
		private bool _BumpInhibitUse = false;
		private bool _CalInhibitUse = false;
		private bool _EnableFilter = false;
		/// <summary>
		/// Filled by BuildSpeedOptions before any bump speed lookup, since the BumpSpeed getter
		/// searches this list.
		/// </summary>
		private List<SpeedOption> speedOptions;
		private SpeedOption _BumpSpeed;
		private int _BumpMaximumTime;
		
		public BumpAndCalibrationViewModel(IDevice device, Object container)
		{
			_device = device;
			// The messages must be fetched before CreateEditors, because the editors read
			// EnableFilter and _filterConfig as they are built.
			BuildSpeedOptions();
			_expiryConfig = DeviceIdentification.GetDeviceMessage<ExpiryConfig>(_device);
			_filterConfig = DeviceIdentification.GetDeviceMessage<FilterConfig>(_device);

			CreateEditors();
		}
		
		public override void Open(IPageContainer pageContainer, Object page_data)
		{
			base.Open(pageContainer, page_data);
			
			// Raised on every open so the page re-reads the factory access flag, which can differ
			// between visits.
			OnPropertyChanged("BumpMaximumTimeVisible");
		}
		
		/// <summary>
		/// The maximum bump time editor is shown only when ComplianceData reports factory access.
		/// </summary>
		public bool BumpMaximumTimeVisible
		{
			get
			{
				return ComplianceData.Globals.IsFactoryAccess;
			}
		}

		#region Bump Expiry Settings
		/// <summary>
		/// Each expiry property re-reads the ExpiryConfig message on every get, so the page shows
		/// the message's current value rather than a value cached in this class.
		/// </summary>
		public bool EnableBumpExpiry
		{
			get
			{
				if (_expiryConfig != null)
				{
					_EnableBumpExpiry = _expiryConfig.EnableBumpExpiry;
				}
				return _EnableBumpExpiry;
			}

			set
			{
				SetProperty(ref _EnableBumpExpiry, value,
				"EnableBumpExpiry",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.EnableBumpExpiry = value;
						// Reports the edit against the device after the message field is updated,
						// so the new value is already in place when the change is reported.
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		public bool EnableCalExpiry
		{
			get
			{
				if (_expiryConfig != null)
				{
					_EnableCalExpiry = _expiryConfig.EnableCalExpiry;
				}
				return _EnableCalExpiry;
			}

			set
			{
				SetProperty(ref _EnableCalExpiry, value,
				"EnableCalExpiry",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.EnableCalExpiry = value;
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		
		public ushort BumpExpiryInterval
		{
			get
			{
				if (_expiryConfig != null)
				{
					// Interval values are read from BumpExpiryDays and CalExpiryDays, so the unit
					// is days.
					_BumpExpiryInterval = _expiryConfig.BumpExpiryDays;
				}
				return _BumpExpiryInterval;
			}

			set
			{
				SetProperty(ref _BumpExpiryInterval, value,
				"BumpExpiryInterval",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.BumpExpiryDays = value;
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		public ushort CalExpiryInterval
		{
			get
			{
				if (_expiryConfig != null)
				{
					_CalExpiryInterval = _expiryConfig.CalExpiryDays;
				}
				return _CalExpiryInterval;
			}

			set
			{
				SetProperty(ref _CalExpiryInterval, value,
				"CalExpiryInterval",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.CalExpiryDays = value;
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		
		public byte CalExpiryWarning
		{
			get
			{
				if (_expiryConfig != null)
				{
					_CalExpiryWarning = _expiryConfig.CalExpiryWarning;
				}
				return _CalExpiryWarning;
			}

			set
			{
				SetProperty(ref _CalExpiryWarning, value,
				"CalExpiryWarning",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.CalExpiryWarning = value;
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		
		
		public byte BumpExpiryWarning
		{
			get
			{
				if (_expiryConfig != null)
				{
					_BumpExpiryWarning = _expiryConfig.BumpExpiryWarning;
				}
				return _BumpExpiryWarning;
			}

			set
			{
				SetProperty(ref _BumpExpiryWarning, value,
				"BumpExpiryWarning",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.BumpExpiryWarning = value;
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		public bool BumpInhibitUse
		{
			get
			{
				if (_expiryConfig != null)
				{
					_BumpInhibitUse = _expiryConfig.BumpExpiryInhibitUse;
				}
				return _BumpInhibitUse;
			}

			set
			{
				SetProperty(ref _BumpInhibitUse, value,
				"BumpInhibitUse",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.BumpExpiryInhibitUse = value;
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		public bool CalInhibitUse
		{
			get
			{
				if (_expiryConfig != null)
				{
					_CalInhibitUse = _expiryConfig.CalExpiryInhibitUse;
				}
				return _CalInhibitUse;
			}

			set
			{
				SetProperty(ref _CalInhibitUse, value,
				"CalInhibitUse",
				() =>
				{
					if (_expiryConfig != null)
					{
						_expiryConfig.CalExpiryInhibitUse = value;
						_expiryConfig.HasSettingChanged(_device);
					}
				});
			}
		}
		#endregion
		
		public bool EnableFilter
		{
			get
			{
				if (_filterConfig != null)
				{
					// Any nonzero Enables byte reads as enabled; for example, 0x01 gives true, and
					// writing true then stores 0xFF.
					_EnableFilter = _filterConfig.Enables != 0;
				}
				return _EnableFilter;
			}

			set
			{
				SetProperty(ref _EnableFilter, value,
				"EnableFilter",
				() =>
				{
					if (_filterConfig != null)
					{
						if (value)
						{
							_filterConfig.Enables = 0xFF;
						}
						else
						{
							_filterConfig.Enables = 0x00;
						}
						_filterConfig.HasSettingChanged(_device);
						// The editors are refreshed after Enables is written, so their getters see
						// the new state: disabling makes each editor read 0 and become
						// non-editable.
						Sensor0Value.UpdateFromStore(); Sensor0Value.ValueEnabled = value;
						Sensor1Value.UpdateFromStore(); Sensor1Value.ValueEnabled = value;
					}
				});
			}
		}

		#region SensorFilters
		
		public EditValueModel Sensor0Value {get; set;}

		public EditValueModel Sensor1Value {get; set;}
		
		/// <summary>
		/// Hooks SensorReset on each slot's sensor config so a sensor change rebuilds that slot's
		/// editor around the new config.
		/// </summary>
		void CreateEditors()
		{
			var sensor0_config = SensorHelper.GetSlotCurrentSensor(_device, 0);
			sensor0_config.SensorReset += Sensor0_config_SensorReset;
			Sensor0Value = new EditValueModel(sensor0_config);
			
			CreateSensorEditor(0, sensor0_config, Sensor0Value);
			
			var sensor1_config = SensorHelper.GetSlotCurrentSensor(_device, 1);
			sensor1_config.SensorReset += Sensor1_config_SensorReset;
			Sensor1Value = new EditValueModel(sensor1_config);
			CreateSensorEditor(1, sensor1_config, Sensor1Value);
		}
		
		void CreateSensorEditor(int sensor, SensorConfig sensorConfig, EditValueModel SensorValue)
		{
			// A sensor type of 0 hides the editor for that slot.
			SensorValue.Visible = sensorConfig.SensorType != 0x00;
			SensorValue.ValueEnabled = EnableFilter;
			
			// Reads 0 while filtering is disabled instead of the stored per-sensor value.
			SensorValue.GetBackingStore = () =>
			{
				if (EnableFilter == false)
				{
					return 0;
				}
				return _filterConfig.GetSensor(sensor);
			};
			
			// The new value is written to the filter message only while filtering is enabled,
			// together with the old and new values formatted by the sensor. HasSettingChanged is
			// called in both cases, and the setter returns v unchanged.
			SensorValue.SetBackingStore = (ushort v) =>
			{
				if (EnableFilter)
				{
					_filterConfig.SetSensor(sensor, v, SensorValueAsString(sensorConfig, _filterConfig.GetSensor(sensor)), 
					                       SensorValueAsString(sensorConfig,v));
				}
				_filterConfig.HasSettingChanged(_device);
				return v;
			};
			
			// Loads the initial value so the editor matches the message as soon as it is built.
			SensorValue.UpdateFromStore();
		}

		/// <summary>
		/// Points the editor at the new sensor and replaces its get and set delegates, which closed
		/// over the old config. It then raises the label and visibility properties, which are read
		/// from the slot's current sensor.
		/// </summary>
		void Sensor1_config_SensorReset(SensorConfig c)
		{
			Sensor1Value.sensor = c;
			CreateSensorEditor(1, c, Sensor1Value);
			
			OnPropertyChanged("Sensor1Label");
			OnPropertyChanged("Sensor1Visible");
		}

		void Sensor0_config_SensorReset(SensorConfig c)
		{
			Sensor0Value.sensor = c;
			CreateSensorEditor(0, c, Sensor0Value);
			
			OnPropertyChanged("Sensor0Label");
			OnPropertyChanged("Sensor0Visible");
		}

		/// <summary>
		/// Converts a raw value to a double through the sensor and formats it, discarding the
		/// units. It returns an empty string while filtering is disabled.
		/// </summary>
		public string SensorValueAsString(SensorConfig sensor, ushort v)
		{
			if (EnableFilter == false)
			{
				return "";
			}
			var units = "";
			var d = sensor.ValueToDouble(v, out units);
			return sensor.FormatValue(d);
		}
		
		/// <summary>
		/// These are read from the slot's current sensor on each access, not from the config
		/// captured when the editors were created.
		/// </summary>
		public string Sensor0Label
		{
			get
			{
				return SensorHelper.GetSlotCurrentSensor(_device, 0).SensorDefinition.Label;
			}
		}

		public string Sensor1Label
		{
			get
			{
				return SensorHelper.GetSlotCurrentSensor(_device, 1).SensorDefinition.Label;
			}
		}

		public bool Sensor0Visible
		{
			get
			{
				return SensorHelper.GetSlotCurrentSensor(_device, 0).SensorType != 0;
			}
		}

		public bool Sensor1Visible
		{
			get
			{
				return SensorHelper.GetSlotCurrentSensor(_device, 1).SensorType != 0;
			}
		}
		#endregion
		
		/// <summary>
		/// Finds the option whose Value equals the device's Speed byte; for example, Speed 1
		/// selects Medium. A speed that matches no option yields null, and BumpSpeedLabel then
		/// shows an empty string.
		/// </summary>
		public SpeedOption BumpSpeed
		{
			get
			{
				var bump_config = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
				if (bump_config != null)
				{
					_BumpSpeed = speedOptions.FirstOrDefault(f => f.Value == bump_config.Speed);
				}
				return _BumpSpeed;
			}
			set
			{
				SetProperty(ref _BumpSpeed, value,
				            "BumpSpeed",
				            OnBumpSpeedChanged);
			}
		}

		public string BumpSpeedLabel
		{
			get
			{
				return BumpSpeed?.Label ?? "";
			}
		}
		
		/// <summary>
		/// Stored in the message as a ushort, so values above 65535 wrap; for example, 70000 is
		/// stored as 4464.
		/// </summary>
		public int BumpMaximumTime
		{
			get
			{
				var bump_config = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
				if (bump_config != null)
				{
					_BumpMaximumTime = bump_config.MaximumTime;
				}
				return _BumpMaximumTime;
			}
			set
			{
				SetProperty(ref _BumpMaximumTime, value,
				"BumpMaximumTime",
				() =>
				{
					var bump_config = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
					if (bump_config != null)
					{
						bump_config.MaximumTime = (ushort)value;
						bump_config.HasSettingChanged(_device);
					}
				});
			}
		}

		/// <summary>
		/// The three options use values 0, 1 and 2, matching the Speed byte stored in BumpConfig.
		/// </summary>
		void BuildSpeedOptions()
		{
			speedOptions = new List<SpeedOption>();
			speedOptions.Add(new SpeedOption()
			                   {
			                   	Value = 0,
			                   	Label = AppResources.Slow
			                   });
			speedOptions.Add(new SpeedOption()
			                   {
			                   	Value = 1,
			                   	Label = AppResources.Medium
			                   });
			speedOptions.Add(new SpeedOption()
			                   {
			                   	Value = 2,
			                   	Label = AppResources.Fast
			                   });
		}
		
		public List<SpeedOption> BumpSpeedOptions
		{
			get
			{
				return speedOptions;
			}
		}

		/// <summary>
		/// Writes the selected option's value back as the Speed byte and reports the change. It
		/// then raises BumpSpeedLabel, because that label is derived from BumpSpeed and raises no
		/// change of its own.
		/// </summary>
		void OnBumpSpeedChanged()
		{
			var bump_config = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
			if (bump_config != null)
			{
				bump_config.Speed = (byte)_BumpSpeed.Value;
				bump_config.HasSettingChanged(_device);
			}
			OnPropertyChanged("BumpSpeedLabel");
		}
	}
	
	
	/// <summary>
	/// Simple class used to bind upto 3 speed options to a (potential) list 
	/// drop-down control. Associates readable text with a value 
	/// </summary>
	public class SpeedOption
	{
		/// <summary>
		/// The underlying value of this option
		/// </summary>
		public int Value{get;set;}

		/// <summary>
		/// The human readable text for this option
		/// </summary>
		public String Label{get;set;}
		
		public SpeedOption()
		{
		}
	}
}
