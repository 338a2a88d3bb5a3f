/*
 * Exposes the device's function settings as bindable properties for a settings page. Each getter
 * fetches the current message object for the device (the slot 0 sensor config, indicators, log
 * config, user settings, compliance config or function settings) and copies one field into a
 * backing field. If the message is missing, the getter returns the last value it read, or the type
 * default. Each setter calls SetProperty with a callback that fetches the same message again,
 * writes the converted value and calls HasSettingChanged with the device. The unlock code is the
 * exception: it is fetched once at construction and reused by ScanProtected and Password.
 */
using System.Collections.Generic;
using System.Linq;
using Compliance.Interfaces;
using CommonDevice;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using ComplianceInterfaces;
using CommonComms;
using SST4.Comms;

using Language.ResX;

namespace SST4.ViewModels
{
    public class FunctionSettingsViewModel : BaseViewModel
    {
        #region Constructors
        /// <summary>
        /// The UnlockCode message is fetched only here. If it is null at this point, ScanProtected
        /// and Password never read from or write to the device for the life of this instance.
        /// </summary>
        public FunctionSettingsViewModel(IDevice device, object container)
        {
            _device = device;
            
            _unlockCode = DeviceIdentification.GetDeviceMessage<UnlockCode>(_device);
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            
            base.Open(pageContainer, page_data);

        }
        #endregion

        #region Device

        IDevice _device;
        #endregion

        #region Data Values

        /// <summary>
        /// True only when DeviceModel is 3. ShowSafeMode is its exact negation, so for any device
        /// exactly one of the two flags is true.
        /// </summary>
        public bool ShowInertMode
        {
            get
            {

                return (_device.DeviceModel == 3);
                    
            }
        }

        private bool _AlarmResetMode;
        /// <summary>
        /// Reads the AlarmResetMode byte of the slot 0 sensor config, which AlarmAcknowledge and
        /// LowAlarmAck also read. This property looks only at bit 0.
        /// </summary>
        public bool AlarmResetMode
        {
            get
            {
                SensorConfig config = SensorHelper.GetSlotCurrentSensor(_device, 0);

                if (config != null)
                {
                   // For example, a byte of 0x1F has bit 0 set, so this gives true, while 0x80
                   // gives false.
                   _AlarmResetMode = ((config.AlarmResetMode & 1) == 1);
                }
               
                return _AlarmResetMode;
            }
            set
            {
                SetProperty(ref _AlarmResetMode, value,"AlarmResetMode", () =>
                {
                    SensorConfig config = SensorHelper.GetSlotCurrentSensor(_device, 0);

                    if (config != null)
                    {
                        // The setter passes 31 for true and 0 for false to SetResetMode. 31 has
                        // bit 0 set, which matches the bit the getter tests.
                        byte b = 0;
                        if (value) b = 31;
                        config.SetResetMode(b);

                        // Called only after the config has been modified, and skipped entirely
                        // when there is no slot 0 sensor.
                        config.HasSettingChanged(_device);
                    }
                });
                
            }
        }

        private bool _SilenceMode;
        /// <summary>
        /// Backed by the Silent flag of the Indicators message, which BacklightOn, HeartBeatRate
        /// and HeartBeat share.
        /// </summary>
        public bool SilenceMode
        {
            get
            {
                Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                if (indicators != null)
                {
                    _SilenceMode = indicators.Silent;
                }

                return _SilenceMode;
            }
            set
            {
                SetProperty(ref _SilenceMode, value, "SilenceMode", () =>
                {
                    Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                    if (indicators != null)
                    {
                        indicators.Silent = value;

                        indicators.HasSettingChanged(_device);
                    }
                });

            }
        }



        private bool _AlarmAcknowledge;
        /// <summary>
        /// This flag is inverted: it is true when bit 7 (value 128) of the shared AlarmResetMode
        /// byte is clear. For example, 0x9F gives false and 0x1F gives true.
        /// </summary>
        public bool AlarmAcknowledge
        {
            get
            {
                SensorConfig config = SensorHelper.GetSlotCurrentSensor(_device, 0);

                if (config != null)
                {
                    _AlarmAcknowledge = ((config.AlarmResetMode & 128) == 0);
                }

                return _AlarmAcknowledge;
            }
            set
            {
                SetProperty(ref _AlarmAcknowledge, value, "AlarmAcknowledge", () =>
                {
                    SensorConfig config = SensorHelper.GetSlotCurrentSensor(_device, 0);

                    if (config != null)
                    {                     
                        // The bit handling for the setter is left to SetAlarmAckMode, so the
                        // getter's bit 7 test and that method must stay consistent.
                        config.SetAlarmAckMode(value);                     

                        config.HasSettingChanged(_device);
                    }
                });

            }
        }

        private bool _LowAlarmAck;
        /// <summary>
        /// This flag is also inverted: it is true when bit 6 (value 64) of AlarmResetMode is clear.
        /// For example, 0x40 gives false and 0x00 gives true.
        /// </summary>
        public bool LowAlarmAck
        {
            get
            {
                SensorConfig config = SensorHelper.GetSlotCurrentSensor(_device, 0);

                if (config != null)
                {
                    _LowAlarmAck = ((config.AlarmResetMode & 64) == 0);
                }

                return _LowAlarmAck;
            }
            set
            {
                SetProperty(ref _LowAlarmAck, value, "LowAlarmAck", () =>
                {
                    SensorConfig config = SensorHelper.GetSlotCurrentSensor(_device, 0);

                    if (config != null)
                    {
                        // As with AlarmAcknowledge, the bit is set or cleared inside
                        // SetLowAlarmAckMode rather than here.
                        config.SetLowAlarmAckMode(value);

                        config.HasSettingChanged(_device);
                    }
                });

            }
        }

        private bool _BacklightOn;
        public bool BacklightOn
        {
            get
            {
                Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                if (indicators != null)
                {
                    _BacklightOn = indicators.BacklightOn;
                }

                return _BacklightOn;
            }
            set
            {
                SetProperty(ref _BacklightOn, value, "BacklightOn", () =>
                {
                    Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                    if (indicators != null)
                    {
                        indicators.BacklightOn = value;

                        indicators.HasSettingChanged(_device);
                    }
                });

            }
        }


        private int _DatalogInterval;
        /// <summary>
        /// Passes the log config Interval through unchanged, with no unit conversion in either
        /// direction.
        /// </summary>
        public int DatalogInterval
        {
            get
            {
                LogConfig logConfig = DeviceIdentification.GetDeviceMessage<LogConfig>(_device);

                if (logConfig != null)
                {
                    _DatalogInterval = logConfig.Interval;
                   
                }

                return _DatalogInterval;
            }
            set
            {
                SetProperty(ref _DatalogInterval, value, "DatalogInterval", ()=>
                {
                    // Like the other setters, this one skips the write when the message is null.
                    LogConfig logConfig = DeviceIdentification.GetDeviceMessage<LogConfig>(_device);

                    if (logConfig != null)
                    {
                        // The cast keeps only the low 16 bits, so 65536 becomes 0 and -1 becomes
                        // 65535 in the stored interval.
                        logConfig.Interval = (ushort)value;
                        logConfig.HasSettingChanged(_device);
                    }

                });
             
            }
        }
        private int _HeartBeatRate;
        /// <summary>
        /// Reads the HeartBeat byte of the indicators, so the getter always returns a value from 0
        /// to 255.
        /// </summary>
        public int HeartBeatRate
        {
            get
            {
                Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                if (indicators != null)
                {
                    _HeartBeatRate = indicators.HeartBeat;
                }

                return _HeartBeatRate;
            }
            set
            {
                SetProperty(ref _HeartBeatRate, value, "HeartBeatRate", () =>
                {
                    Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                    if (indicators != null)
                    {
                        // The cast keeps the low 8 bits: 256 is stored as 0 and 300 as 44.
                        indicators.HeartBeat = (byte)value;

                        indicators.HasSettingChanged(_device);
                    }
                });

            }
        }
        private bool _HeartBeat;
        public bool HeartBeat
        {
            get
            {
                Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                if(indicators != null)
                {
                    _HeartBeat = indicators.HeartBeatEnable;
                }

                return _HeartBeat;
            }
            set
            {
                SetProperty(ref _HeartBeat, value, "HeartBeat", () =>
                {
                    Indicators indicators = DeviceIdentification.GetDeviceMessage<Indicators>(_device);

                    if (indicators != null)
                    {
                        indicators.HeartBeatEnable = value;

                        indicators.HasSettingChanged(_device);
                    }
                });
                
            }
        }
        /// <summary>
        /// Has no backing field. The SelectedLanguage setter raises its change notification so that
        /// bound labels refresh.
        /// </summary>
        public string SelectedLanguageLabel
        {
            get
            {
                if (SelectedLanguage == null) return "";

                return SelectedLanguage.DisplayText;
            }

        }
        private LanguageOption _SelectedLanguage;
        /// <summary>
        /// Maps the numeric language code in UserSettings to the matching entry in LanguageOptions.
        /// </summary>
        public LanguageOption SelectedLanguage
        {
            get
            {
                UserSettings userSettings = DeviceIdentification.GetDeviceMessage<UserSettings>(_device);

                if (userSettings != null)
                {
                    // If the device code matches no entry, for example 6, FirstOrDefault yields
                    // null, and SelectedLanguageLabel then shows an empty string.
                    _SelectedLanguage = LanguageOptions.FirstOrDefault(f => f.SelectedLanguage == userSettings.SelectedLanguage);
                }

                return _SelectedLanguage;
            }
            set
            {
                SetProperty(ref _SelectedLanguage, value, "SelectedLanguage", () =>
                {
                    UserSettings userSettings = DeviceIdentification.GetDeviceMessage<UserSettings>(_device);

                    if (userSettings != null)
                    {
                        // The code is read from the backing field that SetProperty was handed, not
                        // from the value parameter.
                        userSettings.SelectedLanguage = _SelectedLanguage.SelectedLanguage;
                        userSettings.HasSettingChanged(_device);

                        OnPropertyChanged("SelectedLanguageLabel");
                    }
                });

            }
        }


        private List<LanguageOption> _LanguageOptions;
        /// <summary>
        /// Built lazily on first access and kept for the life of the instance. It holds six entries
        /// with codes 0 to 5, and the display texts from AppResources are captured when the list is
        /// first built.
        /// </summary>
        public List<LanguageOption> LanguageOptions
        {
            get
            {
                if (_LanguageOptions == null)
                {
                    _LanguageOptions = new List<LanguageOption>();

                    _LanguageOptions.Add(new LanguageOption() { SelectedLanguage = 0, DisplayText = AppResources.English });
                    _LanguageOptions.Add(new LanguageOption() { SelectedLanguage = 1, DisplayText = AppResources.Spanish });
                    _LanguageOptions.Add(new LanguageOption() { SelectedLanguage = 2, DisplayText = AppResources.French });
                    _LanguageOptions.Add(new LanguageOption() { SelectedLanguage = 3, DisplayText = AppResources.Portuguese });
                    _LanguageOptions.Add(new LanguageOption() { SelectedLanguage = 4, DisplayText = AppResources.Dutch });
                    _LanguageOptions.Add(new LanguageOption() { SelectedLanguage = 5, DisplayText = AppResources.German });
                }

                return _LanguageOptions;
            }
        }
        private int _ComplianceInterval;
        /// <summary>
        /// The device holds the compliance interval as a count that this property divides by 86400.
        /// The view model exposes the quotient as a whole number.
        /// </summary>
        public int ComplianceInterval
        {
            get
            {
                ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);

                if (complianceConfig != null)
                {
                    // Converting to int drops any remainder: 259200 gives 3, and 100000 gives 1.
                    _ComplianceInterval = (int)(complianceConfig.Interval/ 86400);
                }

                return _ComplianceInterval;
            }
            set
            {
                SetProperty(ref _ComplianceInterval, value, "ComplianceInterval", () =>
                {
                    ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);
                    if (complianceConfig != null)
                    {
                        // The multiplication happens in int before the cast. For example, 3
                        // becomes 259200, but values above 24855 exceed the int range before they
                        // reach the uint field.
                        complianceConfig.Interval = (uint)(value * 86400);
                        complianceConfig.HasSettingChanged(_device);
                    }
                });

            }
        }
        private bool _ComplianceIntervalEnable;
        public bool ComplianceIntervalEnable
        {
            get
            {
                ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);

                if (complianceConfig != null)
                {
                    _ComplianceIntervalEnable = complianceConfig.ComplianceIntervalEnable;
                }

                return _ComplianceIntervalEnable;
            }
            set
            {
                SetProperty(ref _ComplianceIntervalEnable, value, "ComplianceIntervalEnable",()=> 
                {
                    ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);
                    if(complianceConfig != null)
                    {
                        complianceConfig.ComplianceIntervalEnable = value;
                        complianceConfig.HasSettingChanged(_device);
                    }
                });

                }
        }
        private bool _MonitorAlwaysOn;
        public bool MonitorAlwaysOn
        {
            get
            {
                // Resolves to the FunctionSettings message in SST4.Comms. MonitorAlwaysOn,
                // ZeroCalOnStart, SafeMode and InertMode all read and write this same message.
                Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);

                if (functionSettings != null)
                {
                    _MonitorAlwaysOn = functionSettings.MonitorAlwaysOn;
                }

                return _MonitorAlwaysOn;
            }
            set
            {
                SetProperty(ref _MonitorAlwaysOn, value, "MonitorAlwaysOn", () =>
                {
                    Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);
                    if (functionSettings != null)
                    {
                        functionSettings.MonitorAlwaysOn = value;
                        functionSettings.HasSettingChanged(_device);
                    }
                    
                });

            }
        }
        private bool _ZeroCalOnStart;
        public bool ZeroCalOnStart
        {
            get
            {
                Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);

                if (functionSettings != null)
                {
                    _ZeroCalOnStart = functionSettings.ZeroCalOnStart;
                }

                return _ZeroCalOnStart;
            }
            set
            {
                SetProperty(ref _ZeroCalOnStart, value, "ZeroCalOnStart", () =>
                {
                    Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);
                    if (functionSettings != null)
                    {
                        functionSettings.ZeroCalOnStart = value;
                        functionSettings.HasSettingChanged(_device);
                    }

                });

            }
        }

        /// <summary>
        /// Shown for every DeviceModel except 3, which is the complement of ShowInertMode.
        /// </summary>
        public bool ShowSafeMode
        {
            get
            {

                return !(_device.DeviceModel == 3);

            }
        }
        private bool _SafeMode;
        public bool SafeMode
        {
            get
            {
                Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);

                if (functionSettings != null)
                {
                    _SafeMode = functionSettings.SafeMode;
                }

                return _SafeMode;
            }
            set
            {
                SetProperty(ref _SafeMode, value, "SafeMode", () =>
                {
                    Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);
                    if (functionSettings != null)
                    {
                        functionSettings.SafeMode = value;
                        functionSettings.HasSettingChanged(_device);
                    }

                });

            }
        }

        private bool _InertMode;
        public bool InertMode
        {
            get
            {
                Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);

                if (functionSettings != null)
                {
                    _InertMode = functionSettings.InertMode;
                }

                return _InertMode;
            }
            set
            {
                SetProperty(ref _InertMode, value, "InertMode", () =>
                {
                    Comms.FunctionSettings functionSettings = DeviceIdentification.GetDeviceMessage<Comms.FunctionSettings>(_device);
                    if (functionSettings != null)
                    {
                        functionSettings.InertMode = value;
                        functionSettings.HasSettingChanged(_device);
                    }

                });

            }
        }

        /// <summary>
        /// Captured in the constructor rather than fetched on each access like the other messages.
        /// </summary>
        UnlockCode _unlockCode;

        private bool _ScanProtected;
        public bool ScanProtected
        {
            get
            {
                if (_unlockCode != null)
                {
                    _ScanProtected = _unlockCode.Enable;
                }

                return _ScanProtected;
            }
            set
            {
                SetProperty(ref _ScanProtected, value, "ScanProtected", () =>
                {
                   

                    if (_unlockCode != null)
                    {
                        
                        // Writes the backing field, which SetProperty was given, into the unlock
                        // code's Enable flag.
                        _unlockCode.Enable = _ScanProtected;

                        _unlockCode.HasSettingChanged(_device);
                    }

                });

            }
        }
        private int _Password;
        public int Password
        {
            get
            {
                if (_unlockCode != null)
                {
                    // A Code above int.MaxValue turns negative after the cast; for example,
                    // 4294967295 reads back as -1.
                    _Password = (int)_unlockCode.Code;
                }

                return _Password;
            }
            set
            {
                SetProperty(ref _Password, value, "Password",()=> 
                {
                     if (_unlockCode != null)
                     {
                         // A negative value wraps when cast to uint, so -1 is stored as
                         // 4294967295.
                         _unlockCode.Code = (uint)_Password;

                         _unlockCode.HasSettingChanged(_device);
                     }

                 });

                 }
        }


        #endregion
    }
    #region Language Switch
    /// <summary>
    /// One entry in the language picker. SelectedLanguage is the numeric code stored in
    /// UserSettings, and DisplayText is the localized name shown to the user.
    /// </summary>
    public class LanguageOption
    {
        public int SelectedLanguage { get; set; }
        public string DisplayText { get; set; }
    }
    #endregion
}
