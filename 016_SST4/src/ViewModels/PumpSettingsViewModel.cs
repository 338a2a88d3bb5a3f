/*
 * Exposes the pump configuration read from a device as bindable properties and writes edits back
 * to it. The constructor fetches the PumpConfig message for the device and loads each backing
 * field directly. Each setter hands SetProperty a callback that copies the new value into that
 * same PumpConfig object and calls HasSettingChanged with the device. When no config is found, the
 * fields keep their defaults and the callbacks do nothing.
 */
using CommonComms;
using CommonDevice;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceInterfaces;

namespace SST4.ViewModels
{
    public class PumpSettingsViewModel : BaseViewModel
    {
        private IDevice _device;
        private PumpConfig _pumpConfig;

        public ushort VacuumAlarm {
            get { return _VacuumAlarm; }
            set {
                // Unlike the other setters, this callback also assigns the backing field itself
                // before updating the config.
                SetProperty(ref _VacuumAlarm, value, "VacuumAlarm", () => { 
                    if (_pumpConfig != null) {
                        _VacuumAlarm = value;
                        _pumpConfig.VacuumAlarm = value;
                        _pumpConfig.HasSettingChanged(_device);
                    }
                }); 
            } 
        }
        private ushort _VacuumAlarm;

        public ushort LastBlockReading {
            get { return _LastBlockReading; }
            set {
                // LastBlockReading is stored in the config's LackBlockReadingVacuum member, the
                // same member the constructor reads it from.
                SetProperty(ref _LastBlockReading, value, "LastBlockReading", () => { 
                    if (_pumpConfig != null) {
                        _pumpConfig.LackBlockReadingVacuum = value;
                        _pumpConfig.HasSettingChanged(_device);
                    }
                }); 
            } 
        }
        private ushort _LastBlockReading;

        public ushort PumpBlockPass {
            get { return _PumpBlockPass; }
            set {
                SetProperty(ref _PumpBlockPass, value, "PumpBlockPass", () => { 
                    if (_pumpConfig != null) {
                        _pumpConfig.PumpBlockPass = value;
                        _pumpConfig.HasSettingChanged(_device);
                    }
                }); 
            } 
        }
        private ushort _PumpBlockPass;


        public ushort IdealCurrent {
            get { return _IdealCurrent; }
            set {
                SetProperty(ref _IdealCurrent, value, "IdealCurrent", () => { 
                    if (_pumpConfig != null) {
                        _pumpConfig.IdealCurrent = value;
                        _pumpConfig.HasSettingChanged(_device);
                    }
                }); 
            } 
        }
        private ushort _IdealCurrent;

        public ushort PumpStallCurrent {
            get { return _PumpStallCurrent; }
            set {
                SetProperty(ref _PumpStallCurrent, value, "PumpStallCurrent", () => { 
                    if (_pumpConfig != null) {
                        _pumpConfig.PumpStallCurrent = value;
                        _pumpConfig.HasSettingChanged(_device);
                    }
                }); 
            } 
        }
        private ushort _PumpStallCurrent;

        /// <summary>
        /// Reads the device on every access, so _device must not be null when this is bound.
        /// </summary>
        public bool isCalibrationVisible { get => _device.isRealDevice; }

        public ushort LastBlockCurrent {
            get { return _LastBlockCurrent; }
            set {
                SetProperty(ref _LastBlockCurrent, value, "LastBlockCurrent", () => { 
                    if (_pumpConfig != null) {
                        // Maps to the config's LastBlockedCurrent member.
                        _pumpConfig.LastBlockedCurrent = value;
                        _pumpConfig.HasSettingChanged(_device);
                    }
                }); 
            } 
        }
        private ushort _LastBlockCurrent;


        public bool InertMode {
            get { return _InertMode; }
            // Follows the same pattern as the numeric settings: the config is only touched when
            // one was found.
            set { SetProperty(ref _InertMode, value, "InertMode", () => { 
                    if (_pumpConfig != null) {
                        _pumpConfig.InertMode = value;
                        _pumpConfig.HasSettingChanged(_device);
                    }
                });
            }
        }
        private bool _InertMode;


        public PumpSettingsViewModel(IDevice device, object container)
        {

            _device = device;
            // May yield null; every setter checks for that before touching the config.
            _pumpConfig = DeviceIdentification.GetDeviceMessage<PumpConfig>(_device);
            // Assigning the backing fields rather than the properties keeps the callbacks from
            // running, so loading does not call HasSettingChanged.
            if (_pumpConfig != null)
            {
                _VacuumAlarm = _pumpConfig.VacuumAlarm;
                _LastBlockReading = _pumpConfig.LackBlockReadingVacuum;
                _PumpBlockPass = _pumpConfig.PumpBlockPass;
                _IdealCurrent = _pumpConfig.IdealCurrent;
                _PumpStallCurrent = _pumpConfig.PumpStallCurrent;
                _LastBlockCurrent = _pumpConfig.LastBlockedCurrent;
                _InertMode = _pumpConfig.InertMode;
            }
        }

    }
}
