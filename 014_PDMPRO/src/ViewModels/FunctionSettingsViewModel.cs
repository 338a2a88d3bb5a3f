/*
 * Exposes a device's function settings as bindable properties, each backed by one device message:
 * the slot 0 sensor config, ActiveCalibration, Indicators, LogConfig or ComplianceConfig. Each
 * getter re-reads its message on every access and caches the value in its field, so the field
 * answers only when the device has no such message. Each setter passes SetProperty a callback that
 * writes the new value into the same message and calls HasSettingChanged with the device; with no
 * message, the callback writes nothing.
 */
using System.Reactive;

using ComplianceDebug;
using ComplianceInterfaces;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using CommonComms;
using CommonDevice;

using Xamarin.Forms;
using ComplianceData;


namespace PDMPRO.ViewModels
{
    public class FunctionSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Queried afresh on every get and set; no message is held between calls.
        /// </summary>
        IDevice _device;

        /// <summary>
        /// Last values read or set; a getter returns one only when the matching message is absent.
        /// </summary>
        bool _AlarmResetMode;
        bool _UserCal;
        bool _BLEIndicator;
        bool _SilenceMode;
        bool _AlarmAcknowledge;
        bool _BacklightOn;
        bool _DatalogFullMode;
        int _DatalogInterval;
        int _HeartBeatRate;
        bool _HeartBeat;
        int _ComplianceInterval;
        bool _ComplianceIntervalEnable;

        /// <summary>
        /// Only stores the device; no message is read until a property is accessed.
        /// </summary>
        public FunctionSettingsViewModel(IDevice device, object container)
        {
            _device = device;
        }

        public bool AlarmResetMode
        {
            get
            {
                // Only the sensor in slot 0 is read and written, here and in AlarmAcknowledge.
                SensorConfig c = _device.GetSlotCurrentSensor(0);

                if (c != null)
                {
                    // Bit 0 of the reset-mode byte: 0x1F and 0x01 read as true, 0x1E as false. Bit
                    // 7 of the same byte is read by AlarmAcknowledge.
                    _AlarmResetMode = (c.AlarmResetMode & 0x01) == 0x01;
                }

                return _AlarmResetMode;
            }
            set
            {
                SetProperty(ref _AlarmResetMode, value, "AlarmResetMode", () =>
                {
                    SensorConfig c = _device.GetSlotCurrentSensor(0);

                    if (c != null)
                    {
                        // True writes 0x1F and false writes 0x00 through SetResetMode; read back,
                        // these give true and false through bit 0.
                        byte v = 0;
                        if (value)
                        {
                            v = 0x1F;
                        }
                        else
                        {
                            v = 0x00;
                        }
                        c.SetResetMode(v);
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }
        public bool UserCal
        {
            get
            {
                // Comes from the ActiveCalibration message rather than the sensor config.
                ActiveCalibration c = _device.GetDeviceMessage<ActiveCalibration>();

                if(c != null)
                {
                    _UserCal = c.UserCal;
                }

                return _UserCal;
            }
            set
            {
                SetProperty(ref _UserCal, value, "UserCal", () =>
                {
                    ActiveCalibration c = _device.GetDeviceMessage<ActiveCalibration>();

                    if (c != null)
                    {
                        c.UserCal = value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }
        public bool BLEIndicator
        {
            get
            {
                // Indicators backs five properties here: this one, SilenceMode, BacklightOn,
                // HeartBeatRate and HeartBeat.
                Indicators c = _device.GetDeviceMessage<Indicators>();

                if (c != null)
                {
                    _BLEIndicator = c.comms_indicator;
                }

                return _BLEIndicator;
            }
            set
            {
                SetProperty(ref _BLEIndicator, value, "BLEIndicator", () =>
                {
                    Indicators c = _device.GetDeviceMessage<Indicators>();

                    if (c != null)
                    {
                        c.comms_indicator = value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

        public bool SilenceMode
        {
            get
            {
                Indicators c = _device.GetDeviceMessage<Indicators>();

                if (c != null)
                {
                    _SilenceMode = c.Silent;
                }

                return _SilenceMode;
            }
            set
            {
                SetProperty(ref _SilenceMode, value, "SilenceMode", () =>
                {
                    Indicators c = _device.GetDeviceMessage<Indicators>();

                    if (c != null)
                    {
                        c.Silent = value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }
        public bool AlarmAcknowledge
        {
            get
            {
                SensorConfig c = _device.GetSlotCurrentSensor(0);

                if (c != null)
                {
                    // Inverted bit 7: true when the bit is clear, so 0x1F reads as true and 0x9F
                    // as false.
                    _AlarmAcknowledge = (c.AlarmResetMode & 0x80) == 0;
                }

                return _AlarmAcknowledge;
            }
            set
            {
                SetProperty(ref _AlarmAcknowledge, value, "AlarmAcknowledge", () =>
                {
                    SensorConfig c = _device.GetSlotCurrentSensor(0);

                    if (c != null)
                    {

                        // The bit change is left to SetAlarmAckMode, which receives the property
                        // value unchanged.
                        c.SetAlarmAckMode(value);
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

        public bool BacklightOn
        {
            get
            {
                Indicators c = _device.GetDeviceMessage<Indicators>();

                if (c != null)
                {
                    _BacklightOn = c.BacklightOn;
                }

                return _BacklightOn;
            }
            set
            {
                SetProperty(ref _BacklightOn, value, "BacklightOn", () =>
                {
                    Indicators c = _device.GetDeviceMessage<Indicators>();
                    if (c != null)
                    {
                        c.BacklightOn = value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

        public bool DatalogFullMode
        {
            get
            {
                LogConfig c = _device.GetDeviceMessage<LogConfig>();

                if (c != null)
                {
                    // Only Stop counts as true; every other FullMode value reads as
                    // false.
                    _DatalogFullMode = c.LogFullMode == FullMode.Stop;
                }

                return _DatalogFullMode;
            }
            set
            {
                SetProperty(ref _DatalogFullMode, value, "DatalogFullMode", () =>
                {
                    LogConfig c = _device.GetDeviceMessage<LogConfig>();

                    if (c != null)
                    {
                        // False always writes Wrap, so a device in some third mode is
                        // switched to Wrap once the setting is changed.
                        c.LogFullMode = value == true ? FullMode.Stop : FullMode.Wrap;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

        public int DatalogInterval
        {
            get
            {
                // Shares LogConfig with DatalogFullMode.
                LogConfig c = _device.GetDeviceMessage<LogConfig>();

                if (c != null)
                {
                    _DatalogInterval = c.Interval;
                }

                return _DatalogInterval;
            }
            set
            {
                SetProperty(ref _DatalogInterval, value, "DatalogInterval", () =>
                {
                    LogConfig c = _device.GetDeviceMessage<LogConfig>();

                    if (c != null)
                    {
                        // The int is narrowed to ushort; values 0 to 65535 are stored unchanged.
                        c.Interval = (ushort) value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }


        public int HeartBeatRate
        {
            get
            {
                Indicators c = _device.GetDeviceMessage<Indicators>();

                if (c != null)
                {
                    // The byte is widened to int, so the value is 0 to 255 whenever the message
                    // exists.
                    _HeartBeatRate = c.HeartBeat;
                }

                return _HeartBeatRate;
            }
            set
            {
                SetProperty(ref _HeartBeatRate, value, "HeartBeatRate", () =>
                {
                    Indicators c = _device.GetDeviceMessage<Indicators>();

                    if (c != null)
                    {
                        // Narrowed to byte; 0 to 255 are stored as given.
                        c.HeartBeat = (byte)value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

        public bool HeartBeat
        {
            get
            {
                Indicators c = _device.GetDeviceMessage<Indicators>();

                if (c != null)
                {
                    // The enable flag is separate from the rate; turning it off leaves
                    // HeartBeatRate as it was.
                    _HeartBeat = c.HeartBeatEnable;
                }

                return _HeartBeat;
            }
            set
            {
                SetProperty(ref _HeartBeat, value, "HeartBeat", () =>
                {
                    Indicators c = _device.GetDeviceMessage<Indicators>();

                    if (c != null)
                    {
                        c.HeartBeatEnable = value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

        public int ComplianceInterval
        {
            get
            {
                ComplianceConfig c = _device.GetDeviceMessage<ComplianceConfig>();

                if (c != null)
                {
                    // The device interval is divided by 86400 with the remainder dropped, e.g.
                    // 259200 reads as 3 and 200000 as 2.
                    _ComplianceInterval = (int) (c.Interval / 86400u);
                }

                return _ComplianceInterval;
            }
            set
            {
                SetProperty(ref _ComplianceInterval, value, "ComplianceInterval", () =>
                {
                    ComplianceConfig c = _device.GetDeviceMessage<ComplianceConfig>();

                    if (c != null)
                    {
                        // Inverse of the getter, computed in int before the uint cast: 3 is
                        // written as 259200, so a device value with a remainder is rounded down
                        // once rewritten.
                        c.Interval = (uint) (86400 * value);
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

        public bool ComplianceIntervalEnable
        {
            get
            {
                // Shares ComplianceConfig with ComplianceInterval; the enable flag and the
                // interval are separate fields.
                ComplianceConfig c = _device.GetDeviceMessage<ComplianceConfig>();

                if (c != null)
                {
                    _ComplianceIntervalEnable = c.ComplianceIntervalEnable;
                }

                return _ComplianceIntervalEnable;
            }
            set
            {
                SetProperty(ref _ComplianceIntervalEnable, value, "ComplianceIntervalEnable", () =>
                {
                    ComplianceConfig c = _device.GetDeviceMessage<ComplianceConfig>();

                    if (c != null)
                    {
                        c.ComplianceIntervalEnable = value;
                        c.HasSettingChanged(_device);
                    }
                });
            }
        }

    }
}
