/*
 * Shows and edits one of the five alarms of a sensor: its type label, whether it is set, and its
 * level within Minimum..Maximum. Edits are written into the SensorConfig's Alarms as raw values,
 * recorded as alarm changes and marked on the device; AlarmChanged tells the sensor page so that
 * it can keep the level alarms in order.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommonComms;
using ComplianceInterfaces;
using Language.ResX;

namespace CommonDevice.ViewModels
{
	public class AlarmSettingViewModel : INotifyPropertyChanged
	{
		private int _alarm;
		private SensorConfig _sensor;
		private IDevice _device;
		private double? _Value;
		private double _Minimum;
		private double _Maximum;

		public delegate void HandleAlarmChanged(AlarmSettingViewModel m);
		public event HandleAlarmChanged AlarmChanged;

		/// <summary>
		/// alarm is the index 0 to 4 in the config's Alarms, alarm_type its type (CommonComms.AlarmTypes).
		/// An unset alarm (0xffff) starts at Minimum.
		/// </summary>
		public AlarmSettingViewModel(int alarm, int alarm_type, SensorConfig sensor, IDevice device)
		{
			_alarm = alarm;
			AlarmType = alarm_type;
			_sensor = sensor;
			_device = device;
			if (HasSensor)
			{
				_Minimum = _sensor.AlarmMinimum;
				_Maximum = _sensor.Maximum;
				_Value = _Minimum;
				if (IsEnabled)
				{
					string units;
					_Value = _sensor.ValueToDouble(_sensor.Alarms[_alarm], out units);
				}
			}
		}

		private bool HasSensor
		{
			get { return _sensor != null && _sensor.SensorDefinition != null && _sensor.Alarms != null && _alarm < _sensor.Alarms.Length; }
		}

		public int AlarmType { get; private set; }

		public string Label
		{
			get
			{
				switch ((AlarmTypes)AlarmType)
				{
					case AlarmTypes.STEL:
						return AppResources.STELAlarm;
					case AlarmTypes.TWA:
						return AppResources.TWAAlarm;
					case AlarmTypes.Low:
						return AppResources.LowAlarm;
					case AlarmTypes.High:
						return AppResources.HighAlarm;
					case AlarmTypes.LowLow:
						return AppResources.LowLowAlarm;
					case AlarmTypes.HighHigh:
						return AppResources.HighHighAlarm;
				}
				return "";
			}
		}

		/// <summary>
		/// Types 1 to 6 are shown when the device's AlarmFilter enables them.
		/// </summary>
		public bool ShowAlarm
		{
			get
			{
				if (!HasSensor || AlarmType < 1 || AlarmType > 6)
				{
					return false;
				}
				return (_device.AlarmFilter & (1 << (AlarmType - 1))) != 0;
			}
		}

		/// <summary>
		/// Set means the raw alarm is not 0xffff. It can be switched off only where the device's
		/// CanDisableAlarmFilter allows that type.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				return HasSensor && _sensor.Alarms[_alarm] != 0xffff;
			}
			set
			{
				if (!HasSensor || value == IsEnabled)
				{
					return;
				}
				if (!value && (_device.CanDisableAlarmFilter(_sensor.SensorDefinition) & (1 << (AlarmType - 1))) == 0)
				{
					OnPropertyChanged();
					return;
				}
				Store(value ? _sensor.DoubleToValue(_Value.Value) : (ushort)0xffff);
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// A level outside Minimum..Maximum is not stored.
		/// </summary>
		public double? Value
		{
			get { return _Value; }
			set
			{
				if (!HasSensor || value == null || value == _Value || value < Minimum || value > Maximum)
				{
					return;
				}
				_Value = value;
				if (IsEnabled)
				{
					Store(_sensor.DoubleToValue(_Value.Value));
				}
				OnPropertyChanged();
			}
		}

		public double Minimum
		{
			get { return _Minimum; }
			set { _Minimum = value; OnPropertyChanged(); }
		}

		public double Maximum
		{
			get { return _Maximum; }
			set { _Maximum = value; OnPropertyChanged(); }
		}

		private void Store(ushort raw)
		{
			_sensor.AddAlarmChange(_alarm, Label, raw);
			_sensor.HasSettingChanged(_device);
			AlarmChanged?.Invoke(this);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
