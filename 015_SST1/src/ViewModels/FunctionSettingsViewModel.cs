/*
 * Backs a page of function settings in which each bound setting maps onto one field of a device
 * configuration message. ExpiryConfig, UnitSetting and UnlockCode are fetched once in the
 * constructor, while ComplianceConfig and BumpConfig are looked up again on every get and set. The
 * settings getters reload their backing field from the message, so the message decides what the
 * page shows and the field supplies a value only when the message is null. Every setter hands
 * SetProperty a callback that writes into the message and calls HasSettingChanged with the same
 * device.
 */
using System.Collections.Generic;
using CommonComms;
using CommonDevice;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceInterfaces;
using Language.ResX;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using ComplianceDebug;
using SST1.Comms;

namespace SST1.ViewModels
{
    public class FunctionSettingsViewModel : BaseViewModel
    {
        ExpiryConfig _expiryConfig;
        UnitSetting _unitConfig;
        UnlockCode _unlockCode;

        IDevice _device;

        public FunctionSettingsViewModel(IDevice device, object container)
        {
            // The device passed in is kept and used for every message lookup and every
            // HasSettingChanged call.
            _device = device;
            // Must run before any read of BumpSpeed, because that getter searches speedOptions.
            BuildSpeedOptions();
            // These three messages are captured once; if the device has not supplied one, the
            // matching properties fall back to their backing fields for the life of this model.
            _expiryConfig = DeviceIdentification.GetDeviceMessage<ExpiryConfig>(_device);
            _unitConfig = DeviceIdentification.GetDeviceMessage<UnitSetting>(_device);
            _unlockCode = DeviceIdentification.GetDeviceMessage<UnlockCode>(_device);
        }
        
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            // BumpMaximumTimeVisible reads a global flag rather than a field, so Open raises its
            // notification to make bindings read the flag's current value.
            OnPropertyChanged(nameof(BumpMaximumTimeVisible));
        }

        public bool BumpMaximumTimeVisible
        {
            get
            {
                return ComplianceData.Globals.IsFactoryAccess;
            }
        }

        /// <summary>
        /// Dereferences _device directly, so this property needs a non-null device.
        /// </summary>
        public bool isRealDevice
        {
            get
            {
                return _device.isRealDevice;
            }
        }


        bool _EnableBumpExpiry = false;
        public bool EnableBumpExpiry
        {
            get
            {
                // With no ExpiryConfig the getter returns the last value held in the field, which
                // starts as false.
                if (_expiryConfig != null)
                    _EnableBumpExpiry = _expiryConfig.EnableBumpExpiry;

                return _EnableBumpExpiry;
            }
            set
            {
                // The message is updated inside the callback passed to SetProperty, and
                // HasSettingChanged receives the same device the message was read for.
                SetProperty(ref _EnableBumpExpiry, value, nameof(EnableBumpExpiry), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.EnableBumpExpiry = value;
                        _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        bool _EnableCalExpiry = false;
        public bool EnableCalExpiry
        {
            get
            {
                if (_expiryConfig != null)
                    _EnableCalExpiry = _expiryConfig.EnableCalExpiry;

                return _EnableCalExpiry;
            }
            set
            {
                SetProperty(ref _EnableCalExpiry, value, nameof(EnableCalExpiry), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.EnableCalExpiry = value;
                        _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        /// <summary>
        /// A count of days, read from and written to ExpiryConfig.BumpExpiryDays; the ushort type
        /// limits it to 0 through 65535.
        /// </summary>
        ushort _BumpExpiryInterval=0;
        public ushort BumpExpiryInterval
        {
            get
            {
                if (_expiryConfig != null)
                    _BumpExpiryInterval = _expiryConfig.BumpExpiryDays;

                return _BumpExpiryInterval;
            }
            set
            {
                SetProperty(ref _BumpExpiryInterval, value, nameof(BumpExpiryInterval), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.BumpExpiryDays = value;
                        _expiryConfig.HasSettingChanged(_device);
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
                    _CalExpiryInterval = _expiryConfig.CalExpiryDays;

                return _CalExpiryInterval;
            }
            set
            {
                SetProperty(ref _CalExpiryInterval, value, nameof(CalExpiryInterval), () =>
                {
                    if (_expiryConfig != null)
                    {
                        _expiryConfig.CalExpiryDays = value;
                        _expiryConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        int _ComplianceInterval;
        public int ComplianceInterval
        {
            get
            {
                // ComplianceConfig is fetched on each access rather than cached, so a message the
                // device supplies after construction is still picked up.
                ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);

                // The device holds the interval in seconds and the page shows whole days: 604800
                // seconds gives 7, and 90000 seconds gives 1 because integer division drops the
                // remainder.
                if (complianceConfig != null)
                    _ComplianceInterval = (int)(complianceConfig.Interval / (60 * 60 * 24));

                return _ComplianceInterval;
            }
            set
            {
                SetProperty(ref _ComplianceInterval, value, nameof(ComplianceInterval), () =>
                {
                    ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);

                    if (complianceConfig != null)
                    {
                        // Days are turned back into seconds, so 7 becomes 604800; the
                        // multiplication is done in int, which holds results for values up to
                        // 24855 days.
                        complianceConfig.Interval = (uint)(60 * 60 * 24 * value);
                        complianceConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        bool _ComplianceIntervalEnable;
        public bool ComplianceIntervalEnable
        {
            get
            {
                ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);

                if (complianceConfig != null)
                    _ComplianceIntervalEnable = complianceConfig.ComplianceIntervalEnable;

                return _ComplianceIntervalEnable;
            }
            set
            {
                SetProperty(ref _ComplianceIntervalEnable, value, nameof(ComplianceIntervalEnable), () =>
                {
                    ComplianceConfig complianceConfig = DeviceIdentification.GetDeviceMessage<ComplianceConfig>(_device);

                    if (complianceConfig != null)
                    {
                        complianceConfig.ComplianceIntervalEnable = value;
                        complianceConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        List<SpeedOption> speedOptions;
        /// <summary>
        /// The values 0, 1 and 2 are compared with BumpConfig.Speed by the BumpSpeed getter, and
        /// the labels come from the localized resources.
        /// </summary>
        void BuildSpeedOptions()
        {
            speedOptions = new List<SpeedOption>();

            speedOptions.Add(new SpeedOption { Value=0, Label=AppResources.Slow});
            speedOptions.Add(new SpeedOption { Value=1, Label=AppResources.Medium});
            speedOptions.Add(new SpeedOption { Value=2, Label=AppResources.Fast});
        }

        public List<SpeedOption> BumpSpeedOptions
        {
            get
            {
                return speedOptions;
            }
        }
        SpeedOption _BumpSpeed;
        public SpeedOption BumpSpeed
        {
            get {
                BumpConfig bumpConfig = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);

                // FirstOrDefault returns null for a speed outside 0 to 2, and BumpSpeedLabel then
                // shows an empty string.
                if (bumpConfig != null)
                    _BumpSpeed = speedOptions.FirstOrDefault(f => f.Value == bumpConfig.Speed);
                

                return _BumpSpeed; 
            }
            set {
                SetProperty(ref _BumpSpeed, value, nameof(BumpSpeed), () =>
                {
                    BumpConfig bumpConfig = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);

                    if (bumpConfig != null)
                    {
                        // The option's int Value is narrowed to the byte that the message holds.
                        bumpConfig.Speed = (byte)_BumpSpeed.Value;
                        bumpConfig.HasSettingChanged(_device);
                    };
                    // BumpSpeedLabel is derived from BumpSpeed, so its notification is raised
                    // inside the same callback.
                    OnPropertyChanged(nameof(BumpSpeedLabel));
                });
            }
        }
        public string BumpSpeedLabel
        {
            get { 
                // Reading BumpSpeed goes through its getter, so the label follows the current
                // BumpConfig rather than only the stored field.
                if (BumpSpeed == null)
                    return "";
                return BumpSpeed.Label;
            }
        }
        int _BumpMaximumTime;
        public int BumpMaximumTime
        {
            get
            {
                BumpConfig bumpConfig = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);

                if (bumpConfig != null)
                    _BumpMaximumTime = bumpConfig.MaximumTime;

                return _BumpMaximumTime;
            }
            set
            {
                SetProperty(ref _BumpMaximumTime, value, nameof(BumpMaximumTime), () =>
                {
                    BumpConfig bumpConfig = DeviceIdentification.GetDeviceMessage<BumpConfig>(_device);

                    if (bumpConfig != null)
                    {
                        // The cast to ushort passes 0 to 65535 unchanged; a larger value wraps, so
                        // 65536 would be stored as 0.
                        bumpConfig.MaximumTime = (ushort)value;
                        bumpConfig.HasSettingChanged(_device);
                    }
                });
            }
        }

        bool _HibernateMode;
        public bool HibernateMode
        {
            get
            {
                if (_unitConfig != null)
                    _HibernateMode = _unitConfig.EnableHibernation;

                return _HibernateMode;
            }
            set
            {
                SetProperty(ref _HibernateMode, value, nameof(HibernateMode), () =>
                {
                    if (_unitConfig != null)
                    {
                        _unitConfig.EnableHibernation = value;
                        _unitConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        bool _RealTimeReading;
        /// <summary>
        /// Bound to UnitSetting.DetectorMode and follows the same reload-and-write pattern as the
        /// other unit settings.
        /// </summary>
        public bool RealTimeReading
        {
            get
            {
                if (_unitConfig != null)
                    _RealTimeReading = _unitConfig.DetectorMode;

                return _RealTimeReading;
            }
            set
            {
                SetProperty(ref _RealTimeReading, value, nameof(RealTimeReading), () =>
                {
                    if (_unitConfig != null)
                    {
                        _unitConfig.DetectorMode = value;
                        _unitConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        /// <summary>
        /// Reads the same global factory-access flag as BumpMaximumTimeVisible.
        /// </summary>
        public bool IsFactory
        {
            get
            {
                return ComplianceData.Globals.IsFactoryAccess;
            }
        }
        bool _GreenCompliance;
        public bool GreenCompliance
        {
            get
            {
                if (_unitConfig != null)
                    _GreenCompliance = _unitConfig.GreenCompliance;

                return _GreenCompliance;
            }
            set
            {
                SetProperty(ref _GreenCompliance, value, nameof(GreenCompliance), () =>
                {
                    if (_unitConfig != null)
                    {
                        _unitConfig.GreenCompliance = value;
                        _unitConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        int _SelfTestInterval;
        public int SelfTestInterval
        {
            get
            {
                if (_unitConfig != null)
                    _SelfTestInterval = _unitConfig.SelfTestInterval;

                return _SelfTestInterval;
            }
            set
            {
                SetProperty(ref _SelfTestInterval, value, nameof(SelfTestInterval), () =>
                {
                    if (_unitConfig != null)
                    {
                        _unitConfig.SelfTestInterval = value;
                        _unitConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        bool _ShowClock;
        public bool ShowClock
        {
            get
            {
                if (_unitConfig != null)
                    _ShowClock = _unitConfig.ShowClock;

                return _ShowClock;
            }
            set
            {
                SetProperty(ref _ShowClock, value, nameof(ShowClock), () =>
                {
                    if (_unitConfig != null)
                    {
                        _unitConfig.ShowClock = value;
                        _unitConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        bool _ScanProtected;
        public bool ScanProtected
        {
            get
            {
                if (_unlockCode != null)
                    _ScanProtected = _unlockCode.Enable;

                return _ScanProtected;
            }
            set
            {
                SetProperty(ref _ScanProtected, value, nameof(ScanProtected), () =>
                {
                    if (_unlockCode != null)
                    {
                        _unlockCode.Enable = _ScanProtected;
                        _unlockCode.HasSettingChanged(_device);
                    }
                });
            }
        }
        int _Password;
        /// <summary>
        /// The unsigned unlock code is cast to int for display, and the setter's callback casts the
        /// field back to uint before storing it.
        /// </summary>
        public int Password
        {
            get
            {
                if (_unlockCode != null)
                    _Password = (int)_unlockCode.Code;

                return _Password;
            }
            set
            {
                SetProperty(ref _Password, value, nameof(Password), () =>
                {
                    if (_unlockCode != null)
                    {
                        _unlockCode.Code = (uint)_Password;
                        _unlockCode.HasSettingChanged(_device);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Pairs a numeric speed code with its display label for the bump speed choices.
    /// </summary>
    public class SpeedOption
    {
        public int Value { get; set; }

        public string Label { get; set; }
    }
}
