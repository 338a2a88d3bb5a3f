/*
 * Exposes a device's bump and calibration expiry settings, its filter-test settings for four
 * sensor slots, and its bump speed and maximum time as bindable properties. The constructor
 * fetches the ExpiryConfig and FilterConfig messages once; BumpConfig is fetched again on every
 * read and write. Each getter refreshes a backing field from its message when that message exists
 * and otherwise returns the cached field. Each setter passes a callback to SetProperty that writes
 * the new value into the message and calls HasSettingChanged with the device. Sensor reset events
 * rebuild the matching slot editor and raise change notices for the properties derived from that
 * slot.
 */
using System.Linq;
using Compliance.Interfaces;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using CommonComms;
using ComplianceInterfaces;
using ComplianceDebug;
using System.Collections.Generic;
using Language.ResX;
using CommonDevice;
using ComplianceData;

namespace SST4.ViewModels
{
    public class BumpAndCalibrationViewModel : BaseViewModel
    {
        public BumpAndCalibrationViewModel(IDevice device, object container)
        {
            _device = device;
            // The speed list must exist before anything reads BumpSpeed, because its getter
            // searches speedOptions.
            BuildSpeedOptions();

            _expiryConfig = DeviceIdentification.GetDeviceMessage<ExpiryConfig>(_device);
            _filterConfig = DeviceIdentification.GetDeviceMessage<FilterConfig>(_device);

            // Runs last because each editor reads EnableFilter, and the editor closures use
            // _filterConfig, so both config messages must already be fetched.
            CreateEditors();
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // BumpMaximumTimeVisible reads a global flag that raises no change notice of its own,
            // so it is re-announced on every open to pick up the flag's current value.
            OnPropertyChanged(nameof(BumpMaximumTimeVisible));
        }

        FilterConfig _filterConfig;   
        ExpiryConfig _expiryConfig;
        IDevice _device;

        /// <summary>
        /// Backing fields such as this one hold the last value read from or set on the message.
        /// They are the only source of the value when the message is null.
        /// </summary>
        bool _EnableBumpExpiry;

        public bool BumpMaximumTimeVisible
        {
            get
            {
                return ComplianceData.Globals.IsFactoryAccess;
            }
        }

        /// <summary>
        /// When ExpiryConfig exists, its flag always wins over the cached field. The setter's
        /// callback writes the new value into the message and then calls HasSettingChanged with the
        /// device.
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
                SetProperty(ref _EnableBumpExpiry, value, nameof(EnableBumpExpiry), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.EnableBumpExpiry = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        bool _EnableCalExpiry;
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
                SetProperty(ref _EnableCalExpiry, value, nameof(EnableCalExpiry), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.EnableCalExpiry = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        ushort _BumpExpiryInterval;
        /// <summary>
        /// Maps to the message's BumpExpiryDays field. The ushort type limits the value to 0–65535.
        /// </summary>
        public ushort BumpExpiryInterval
        {
            get
            {
                if (_expiryConfig != null)
                {
                    _BumpExpiryInterval = _expiryConfig.BumpExpiryDays;
                }
                return _BumpExpiryInterval;
            }
            set
            {
                SetProperty(ref _BumpExpiryInterval, value, nameof(BumpExpiryInterval), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.BumpExpiryDays = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        ushort _CalExpiryInterval;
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
                SetProperty(ref _CalExpiryInterval, value, nameof(CalExpiryInterval), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.CalExpiryDays = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        /// <summary>
        /// Byte-sized, so the warning value is limited to 0–255.
        /// </summary>
        byte _CalExpiryWarning;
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
                SetProperty(ref _CalExpiryWarning, value, nameof(CalExpiryWarning), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.CalExpiryWarning = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        byte _BumpExpiryWarning;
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
                SetProperty(ref _BumpExpiryWarning, value, nameof(BumpExpiryWarning), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.BumpExpiryWarning = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        bool _BumpInhibitUse;
        /// <summary>
        /// Maps to the message's BumpExpiryInhibitUse field; CalInhibitUse below follows the same
        /// pattern with CalExpiryInhibitUse.
        /// </summary>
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
                SetProperty(ref _BumpInhibitUse, value, nameof(BumpInhibitUse), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.BumpExpiryInhibitUse = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        bool _CalInhibitUse;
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
                SetProperty(ref _CalInhibitUse, value, nameof(CalInhibitUse), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.CalExpiryInhibitUse = value; _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        bool _EnableFilter;
        /// <summary>
        /// Enabled is derived from the whole Enables value, and any nonzero value reads as true.
        /// For example, a stored 0x01 reads as enabled, and setting true afterwards writes 0xff
        /// over it.
        /// </summary>
        public bool EnableFilter
        {
            get
            {
                if (_filterConfig != null)
                {
                    _EnableFilter = (_filterConfig.Enables != 0);
                }
                return _EnableFilter;
            }
            set
            {
                SetProperty(ref _EnableFilter, value, nameof(EnableFilter), () =>
                {
                    if (_filterConfig != null)
                    {
                        if (value)
                        {
                            _filterConfig.Enables = 0xff;
                        }
                        else
                        {
                            _filterConfig.Enables = 0;
                        }
                        // The order matters here. Enables is updated before the editors reload, so
                        // their GetBackingStore sees the new EnableFilter state and returns 0 once
                        // the filter is disabled.
                        _filterConfig.HasSettingChanged(_device);
                        Sensor0Value.UpdateFromStore(); Sensor0Value.ValueEnabled = value;
                        Sensor1Value.UpdateFromStore(); Sensor1Value.ValueEnabled = value;
                        Sensor2Value.UpdateFromStore(); Sensor2Value.ValueEnabled = value;
                        Sensor3Value.UpdateFromStore(); Sensor3Value.ValueEnabled = value;
                    }
                });
            }
        }

        /// <summary>
        /// The same EditValueModel instances are kept for the view model's lifetime. Sensor resets
        /// reconfigure them in place rather than replacing them.
        /// </summary>
        public EditValueModel Sensor0Value { get; set; }
        public EditValueModel Sensor1Value { get; set; }
        public EditValueModel Sensor2Value { get; set; }
        public EditValueModel Sensor3Value { get; set; }

        /// <summary>
        /// For each slot 0–3, this fetches the current sensor config, subscribes to its reset
        /// event, wraps it in an editor and configures that editor through CreateSensorEditor.
        /// </summary>
        private void CreateEditors()
        {
            var sensor0 = SensorHelper.GetSlotCurrentSensor(_device, 0);
            sensor0.SensorReset += Sensor0_config_SensorReset;
            Sensor0Value = new EditValueModel(sensor0);
            CreateSensorEditor(0, sensor0, Sensor0Value);

            var sensor1 = SensorHelper.GetSlotCurrentSensor(_device, 1);
            sensor1.SensorReset += Sensor1_config_SensorReset;
            Sensor1Value = new EditValueModel(sensor1);
            CreateSensorEditor(1, sensor1, Sensor1Value);

            var sensor2 = SensorHelper.GetSlotCurrentSensor(_device, 2);
            sensor2.SensorReset += Sensor2_config_SensorReset;
            Sensor2Value = new EditValueModel(sensor2);
            CreateSensorEditor(2, sensor2, Sensor2Value);

            var sensor3 = SensorHelper.GetSlotCurrentSensor(_device, 3);
            sensor3.SensorReset += Sensor3_config_SensorReset;
            Sensor3Value = new EditValueModel(sensor3);
            CreateSensorEditor(3, sensor3, Sensor3Value);
        }

        private void CreateSensorEditor(int sensor, SensorConfig sensorConfig, EditValueModel SensorValue)
        {
            // Uses the same rule as the SensorNVisible properties: the slot's sensor type is
            // nonzero, and both the device and the sensor definition support a filter test.
            SensorValue.Visible = ((sensorConfig.SensorType != 0) && _device.hasFilterTest && sensorConfig.SensorDefinition.hasFilterTest);
            SensorValue.ValueEnabled = EnableFilter;
            // When the filter is disabled, the editor shows 0 rather than the stored sensor value.
            SensorValue.GetBackingStore = () => { if (!EnableFilter) return 0; return _filterConfig.GetSensor(sensor); };
            // The slot index and config are captured here, so after a reset the replacement
            // closures bind the new config to the same slot.
            SensorValue.SetBackingStore = (v) =>
            {
                if (EnableFilter)
                {
                    // The old and new raw values are formatted as text with the sensor's own
                    // conversion and passed to SetSensor together with the raw value.
                    var o = SensorValueAsString(sensorConfig, _filterConfig.GetSensor(sensor));
                    var n = SensorValueAsString(sensorConfig, v);
                    _filterConfig.SetSensor(sensor, v, o, n);
                }
                // HasSettingChanged is called even when the filter is disabled and nothing was
                // written. The raw value v is returned unchanged in every case.
                _filterConfig.HasSettingChanged(_device);
                return v;
            };
            // Loads the editor's shown value through the getter just installed.
            SensorValue.UpdateFromStore();
        }

        private void Sensor1_config_SensorReset(SensorConfig c)
        {
            // Reuses the existing Sensor1Value so bindings to it stay attached. The label and
            // visibility are then re-announced because they are recomputed from the slot's current
            // sensor.
            CreateSensorEditor(1, c, Sensor1Value);
            OnPropertyChanged(nameof(Sensor1Label));
            OnPropertyChanged(nameof(Sensor1Visible));
            OnPropertyChanged(nameof(FilterVisible));
        }

        private void Sensor0_config_SensorReset(SensorConfig c)
        {
            CreateSensorEditor(0, c, Sensor0Value);
            OnPropertyChanged(nameof(Sensor0Label));
            OnPropertyChanged(nameof(Sensor0Visible));
            OnPropertyChanged(nameof(FilterVisible));
        }

        private void Sensor2_config_SensorReset(SensorConfig c)
        {
            CreateSensorEditor(2, c, Sensor2Value);
            OnPropertyChanged(nameof(Sensor2Label));
            OnPropertyChanged(nameof(Sensor2Visible));
            OnPropertyChanged(nameof(FilterVisible));
        }
        private void Sensor3_config_SensorReset(SensorConfig c)
        {
            CreateSensorEditor(3, c, Sensor3Value);
            OnPropertyChanged(nameof(Sensor3Label));
            OnPropertyChanged(nameof(Sensor3Visible));
            OnPropertyChanged(nameof(FilterVisible));
        }

        /// <summary>
        /// Returns an empty string when the filter is disabled. Otherwise it converts the raw value
        /// to a double through the sensor, discards the units, and formats the result with the
        /// sensor's own formatting.
        /// </summary>
        public string SensorValueAsString(SensorConfig sensor, ushort v)
        {
            if (!EnableFilter)
                return "";
            double value;
            string units;
            value = sensor.ValueToDouble(v, out units);
            return sensor.FormatValue(value);
        }

        /// <summary>
        /// Labels are looked up from the slot's current sensor on every read and never cached. This
        /// is why the reset handlers only need to raise a notice.
        /// </summary>
        public string Sensor0Label
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 0);
                return config.SensorDefinition.Label;
            }
        }

        public string Sensor1Label
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 1);
                return config.SensorDefinition.Label;
            }
        }

        public string Sensor2Label
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 2);
                return config.SensorDefinition.Label;
            }
        }

        public string Sensor3Label
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 3);
                return config.SensorDefinition.Label;
            }
        }

        public bool Sensor0Visible
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 0);
                return (config.SensorType != 0) && _device.hasFilterTest && config.SensorDefinition.hasFilterTest;
            }
        }

        public bool Sensor1Visible
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 1);
                return (config.SensorType != 0) && _device.hasFilterTest && config.SensorDefinition.hasFilterTest;
            }
        }

        public bool Sensor2Visible
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 2);
                // Logs whether slot 2 has a sensor type on every read of this property.
                Log.Debug("Sensor2Visible visible? " + (config.SensorType != 0).ToString());
                return (config.SensorType != 0) && _device.hasFilterTest && config.SensorDefinition.hasFilterTest;
            }
        }

        public bool Sensor3Visible
        {
            get
            {
                var config = SensorHelper.GetSlotCurrentSensor(_device, 3);
                return (config.SensorType != 0) && _device.hasFilterTest && config.SensorDefinition.hasFilterTest;
            }
        }


        /// <summary>
        /// Each SensorNVisible already requires hasFilterTest. Checking it first skips the four
        /// slot lookups when the device lacks filter-test support.
        /// </summary>
        public bool FilterVisible
        {
            get
            {
                return _device.hasFilterTest && (Sensor0Visible || Sensor1Visible || Sensor2Visible || Sensor3Visible);
            }
        }

        /// <summary>
        /// There are three fixed options whose Value matches the raw BumpConfig.Speed byte;
        /// _BumpSpeed caches the last match.
        /// </summary>
        List<SpeedOption> speedOptions;
        SpeedOption _BumpSpeed;

        /// <summary>
        /// The getter matches bot.Speed against the option Values. For example, Speed 2 yields the
        /// Fast option, while a Speed with no matching option such as 5 yields null, which makes
        /// BumpSpeedLabel null too.
        /// </summary>
        public SpeedOption BumpSpeed
        {
            get
            {
                var bot = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
                if(bot != null)
                {
                    _BumpSpeed = speedOptions.FirstOrDefault(f => f.Value == bot.Speed);
                }
                return _BumpSpeed;
            }
            set
            {
                SetProperty(ref _BumpSpeed, value, nameof(BumpSpeed), () =>
                {
                    var bot = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
                    if (bot != null)
                    {
                        // The option's int Value is cast to the message's byte field, and the
                        // option values 0–2 fit.
                        bot.Speed = (byte)_BumpSpeed.Value;
                        bot.HasSettingChanged(_device);
                    }
                    // BumpSpeedLabel is derived from BumpSpeed, so it is re-announced whenever the
                    // speed changes.
                    OnPropertyChanged(nameof(BumpSpeedLabel));
                });
            }
        }

        public string BumpSpeedLabel
        {
            get
            {
                return BumpSpeed?.Label;
            }
        }

        int _BumpMaximumTime;
        /// <summary>
        /// This int property sits over a ushort message field. BumpConfig is re-fetched on every
        /// read, so the device's value replaces any cached one.
        /// </summary>
        public int BumpMaximumTime
        {
            get
            {
                var bot = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
                if (bot != null)
                {
                    _BumpMaximumTime = bot.MaximumTime;
                }
                return _BumpMaximumTime;
            }
            set
            {
                SetProperty(ref _BumpMaximumTime, value, nameof(BumpMaximumTime), () =>
                {
                    var bot = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);
                    if (bot != null)
                    {
                        // In an unchecked context the cast keeps the low 16 bits. For example,
                        // 70000 is stored as 4464 and -1 as 65535.
                        bot.MaximumTime = (ushort)value;
                        bot.HasSettingChanged(_device);
                    }
                });
            }
        }

        /// <summary>
        /// The labels come from localized resources, and list order matches Value, so each option's
        /// index equals its value.
        /// </summary>
        void BuildSpeedOptions()
        {
            speedOptions = new List<SpeedOption>();
            speedOptions.Add(new SpeedOption { Value = 0, Label = AppResources.Slow });
            speedOptions.Add(new SpeedOption { Value = 1, Label = AppResources.Medium });
            speedOptions.Add(new SpeedOption { Value = 2, Label = AppResources.Fast });

        }

        /// <summary>
        /// Returns the same list instance on every read, so a view bound to it shares the options
        /// BumpSpeed matches against.
        /// </summary>
        public List<SpeedOption> BumpSpeedOptions
        {
            get
            {
                return speedOptions;
            }
        }
    }

    /// <summary>
    /// Pairs a raw bump speed code with its display label, and Value is what gets compared with
    /// BumpConfig.Speed.
    /// </summary>
    public class SpeedOption
    {
        public int Value { get; set; }
        public string Label { get; set; }
    }
}
