/*
 * Builds the view model behind the maintenance screen. On Open it reads the current device's
 * identification messages and hands them, with the device, to item view models: eight sensor
 * slots, pump, battery, PCB, device serial, service due, model, activation time and
 * device-specific views. Each item gets its Device and message before its Refresh, so its bound
 * properties read that data. Visibility comes from the device's hardware flags, the sensor count
 * in Snapshot0 and the factory or service access globals. Edits go through bound setters or
 * EntryComplete, which write into the shared Snapshot0, Snapshot1 or DeviceType objects and call
 * HasSettingChanged. BaseMaintenanceItem holds the serial-format check that DeviceMaintenance
 * uses.
 */
using System.Collections.Generic;
using Compliance.Data;
using Compliance.Interfaces;
using Xamarin.Forms;
using CommonComms;
using CommonDevice;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using System.Linq;
using System;

namespace ComplianceLib.ViewModels.Maintenance {
    /// <summary>
    /// Page view model that wires every maintenance item to the current device when the page is
    /// opened. Items are created once in the constructor and filled on each Open.
    /// </summary>
    public class MaintenanceDetail : Compliance.ViewModels.BaseViewWithBackAndNFC {
        private Snapshot1 snapshot1;
        private Snapshot0 snapshot0;
        private PumpConfig pumpConfig;
        private IDevice _device;
        /// <summary>
        /// Holds the same eight objects as Sensor1 to Sensor8, so Open can loop over the slots by
        /// index while the view binds to the named properties.
        /// </summary>
        private List<SensorMaintenance> _sensors;
        /// <summary>
        /// Layout passed in as page data; it is handed on to the edit page, back to this page and
        /// to the device-specific views.
        /// </summary>
        private StackLayout _stack;

        #region "Commands"

        public Command Edit { get; set; }

        public Command Save { get; set; }

        #endregion

        #region "Constructor"

        public MaintenanceDetail() {
            Title = Language.ResX.AppResources.Maintenance;

            Exit = new Command(() => {
                LoadHomeView();
            });
            // While Editting is set, Back reloads this detail page with the stored stack instead
            // of going back to the scan page.
            Back = new Command(() => {
                if (Editting) {
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Maintenance.MaintenanceDetail>(), _stack, false);
                } else {
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Maintenance.MaintenanceScan>());
                }
            });
            // The edit page gets the same stack, so it can pass it back when it returns here.
            Edit = new Command(() => {
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Maintenance.MaintenanceEdit>(), _stack, false);
            });
            Save = new Command(() => {
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Common.ChangeSummary>(), true, false);
            });
            // Slots are numbered 1 to 8 and added in order, so _sensors[i] is the slot numbered i
            // + 1. Open's loop relies on all eight being here.
            _sensors = new List<SensorMaintenance>();
            Sensor1 = new SensorMaintenance(1);
            _sensors.Add(Sensor1);
            Sensor2 = new SensorMaintenance(2);
            _sensors.Add(Sensor2);
            Sensor3 = new SensorMaintenance(3);
            _sensors.Add(Sensor3);
            Sensor4 = new SensorMaintenance(4);
            _sensors.Add(Sensor4);
            Sensor5 = new SensorMaintenance(5);
            _sensors.Add(Sensor5);
            Sensor6 = new SensorMaintenance(6);
            _sensors.Add(Sensor6);
            Sensor7 = new SensorMaintenance(7);
            _sensors.Add(Sensor7);
            Sensor8 = new SensorMaintenance(8);
            _sensors.Add(Sensor8);
            // These visibility values are only defaults until Open. Pump, Battery, PCB, ServiceDue
            // and the model, activation and device-specific items are all set again there from the
            // device and access level.
            Pump = new PumpMaintenance() { Label = Language.ResX.AppResources.PumpSerialNumber, Visible = false };
            Battery = new BatteryMaintenance() { Label = Language.ResX.AppResources.BatterySerialNumber, Visible = true };
            PCB = new PCBMaintenance() { Label = Language.ResX.AppResources.PCBSerialNumber, Visible = true };
            DeviceSerial = new DeviceMaintenance() { Label = Language.ResX.AppResources.DeviceSerialNumber, Visible = true };
            ServiceDue = new ServiceDue() { Visible = false };
            DeviceModel = new DeviceModel() { Visible = false };
            ActivationTime = new ActivationTime() { Visible = false };
            DeviceSpecific = new DeviceSpecific() { Visible = false };
        }

        #endregion

        /// <summary>
        /// Fetches the device messages once, then assigns them to the items. Snapshot0 is always
        /// fetched and used. Snapshot1 and PumpConfig are null when the device lacks the matching
        /// hardware, and items given a null message skip reading from it.
        /// </summary>
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data) {
            base.Open(pageContainer, page_data);
            IgnoreLid = true;
            _device = CommonDevice.Globals.CurrentDevice;
            if (page_data != null) {
                // When no page data is passed, the stack from an earlier Open is kept.
                _stack = ((StackLayout)page_data);
            }
            // Snapshot1 is read when the device has a PCB or battery, or under factory access. It
            // feeds Battery, PCB, ServiceDue and ActivationTime.
            if ((_device.hasPCB) || (_device.hasBattery) || (ComplianceData.Globals.IsFactoryAccess)) {
                snapshot1 = DeviceIdentification.GetDeviceMessage<Snapshot1>(_device);
            } else {
                snapshot1 = null;
            }
            snapshot0 = DeviceIdentification.GetDeviceMessage<Snapshot0>(_device);
            if (_device.hasPump) {
                pumpConfig =  DeviceIdentification.GetDeviceMessage<PumpConfig>(_device);
            } else {
                pumpConfig =null;
            }
            // Example: with NumberOfSensors of 3, slots 0 to 2 (Sensor1 to Sensor3) get their
            // current sensor config and are shown. Slots 3 to 7 are hidden but still get the
            // device and a Refresh.
            for (int i=0; i<8; i++) {
                _sensors[i].Device = _device;
                if (i < snapshot0.NumberOfSensors) {
                    _sensors[i].SensorConfig = SensorHelper.GetSlotCurrentSensor(_device, i);
                    _sensors[i].Visible = true;
                } else {
                    _sensors[i].Visible = false;
                }
                _sensors[i].EnableEdit = true;
                _sensors[i].Refresh();
            }

            Pump.Device = _device;
            Pump.pumpConfig = pumpConfig;
            Pump.Visible = (HasPump);
            Pump.EnableEdit = true;
            Pump.Refresh();

            Battery.Device = _device;
            Battery.Snapshot1 = snapshot1;
            Battery.EnableEdit = true;
            // Battery starts visible in the constructor, but here it follows the device's battery
            // flag.
            Battery.Visible = HasBattery;
            Battery.Refresh();

            PCB.Device = _device;
            PCB.Snapshot1 = snapshot1;
            PCB.EnableEdit = true;
            PCB.Visible = HasPCB;
            PCB.Refresh();

            DeviceSerial.Device = _device;
            DeviceSerial.Snapshot0 = snapshot0;
            // Only factory access may edit the device serial; every other item here is opened with
            // editing enabled.
            DeviceSerial.EnableEdit = ComplianceData.Globals.IsFactoryAccess;
            DeviceSerial.Refresh();

            ServiceDue.Device = _device;
            ServiceDue.Snapshot1 = snapshot1;
            // Service due is shown for factory or service access only.
            ServiceDue.Visible = ComplianceData.Globals.IsFactoryAccess || ComplianceData.Globals.IsServiceAccess;
            ServiceDue.Refresh();

            // DeviceType is assigned before Device because the Device setter picks SelectedModel.
            // That setter compares the pick against DeviceType.Model and writes a different value
            // back into DeviceType.
            DeviceModel.DeviceType = DeviceIdentification.GetDeviceMessage<DeviceType>(_device);
            DeviceModel.Device = _device;
            DeviceModel.Refresh();

            ActivationTime.Snapshot1 = snapshot1;
            ActivationTime.Device = _device;
            ActivationTime.Refresh();

            // The device builds its own maintenance views into the page container and stack.
            // Whether any were built decides DeviceSpecific.Visible.
            DeviceSpecific!.DeviceType = DeviceIdentification.GetDeviceMessage<DeviceType>(_device);
            DeviceSpecific.Device = _device;
            DeviceSpecific.Refresh(_pageContainer, _stack);

            // An empty property name tells bindings that every property changed, so DeviceName and
            // the Has* flags are re-read for the new device.
            OnPropertyChanged("");
        }

        /// <summary>
        /// Read by the Back command to choose between reloading this page and returning to the scan
        /// page.
        /// </summary>
        public bool Editting { get; set; }

        public string DeviceName { get => (_device == null) ? "" : _device.Name; }
        /// <summary>
        /// These flags read false before Open has set a device.
        /// </summary>
        public bool HasPump { get => (_device == null)  ? false : _device.hasPump;  }
        public bool HasBattery { get => (_device == null)  ? false : _device.hasBattery; }
        public bool HasPCB { get => (_device == null) ? false : _device.hasPCB; }
        public DeviceSpecific DeviceSpecific {get;set;}
        public DeviceMaintenance DeviceSerial { get; set; }
        public PumpMaintenance Pump { get; set; }
        public BatteryMaintenance Battery { get; set; }
        public PCBMaintenance PCB { get; set; }
        public SensorMaintenance Sensor1 { get; set; }
        public SensorMaintenance Sensor2 { get; set; }
        public SensorMaintenance Sensor3 { get; set; }
        public SensorMaintenance Sensor4 { get; set; }
        public SensorMaintenance Sensor5 { get; set; }
        public SensorMaintenance Sensor6 { get; set; }
        public SensorMaintenance Sensor7 { get; set; }
        public SensorMaintenance Sensor8 { get; set; }
        public ServiceDue ServiceDue { get; set; }
        public DeviceModel DeviceModel { get; set; }
        public ActivationTime ActivationTime { get; set; }
    }

    /// <summary>
    /// Shared state for the serial-number items: visibility and edit flags that raise change
    /// notifications, a label, and the prefix and exact length the serial must match.
    /// </summary>
    public abstract class BaseMaintenanceItem : Compliance.ViewModels.BaseViewModel {
#region "Constructor"

        public BaseMaintenanceItem() {
            SerialPrefix = "";
        }

        #endregion

        /// <summary>
        /// Score each item computes from its own data; DeviceMaintenance, for example, returns 0 or
        /// 10.
        /// </summary>
        public abstract int Health { get; }

        public virtual IDevice Device { get; set; }

        public string Label { get; set; }

        private bool _Visible;
        public bool Visible { get => _Visible; set => SetProperty(ref _Visible, value); }
        private bool _EnableEdit;
        public bool EnableEdit { get => _EnableEdit; set => SetProperty(ref _EnableEdit, value); }
        private string _SerialPrefix;
        public string SerialPrefix { get => _SerialPrefix; set => SetProperty(ref _SerialPrefix, value); }
        private int _SerialLength;
        public int SerialLength { get => _SerialLength; set => SetProperty(ref _SerialLength, value); }
        public abstract string SerialNumber { get; set; }

        /// <summary>
        /// Subclasses update their backing fields first and then call this to raise a change for
        /// all properties at once.
        /// </summary>
        public virtual void Refresh() {
            OnPropertyChanged("");
        }

        /// <summary>
        /// Each item copies its edited value into its message object here and reports whether the
        /// value is acceptable.
        /// </summary>
        public abstract bool EntryComplete();

        public bool CheckSerialNumber() {
            if (string.IsNullOrEmpty(SerialNumber)) {
                return false; 
            }
            if (!(string.IsNullOrEmpty(SerialPrefix))) {
                if (!SerialNumber.StartsWith(SerialPrefix)) {
                    return false;
                }
            }
            // SerialLength starts at 0 unless a subclass sets it, and then no non-empty serial can
            // pass.
            if (SerialNumber.Length != SerialLength) {
                return false;
            }
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("^[^OoLlIiZz]*$");
            if (!(rx.IsMatch(SerialNumber))) {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Class for displaying the activation time for a device (Dortetia)
    /// </summary>
    public class ActivationTime : Compliance.ViewModels.BaseViewModel {
        /// <summary>
        /// Shown only for factory access on devices whose BaseDeviceType is 4. It offers a choice
        /// of 24 or 36 months stored in Snapshot1.
        /// </summary>
        private IDevice _device;
        private List<ActivationTimeOption> _options;
        private bool _visible;

        public ActivationTime() { }

        /// <summary>
        /// Set and get the device for the activation time.
        /// </summary>
        public IDevice Device { 
            get => _device;
            set {
                // Clearing the options makes them be rebuilt on next use, so the month labels are
                // read from the resources again.
                _options = null;
                _device = value;
                Visible = (_device.BaseDeviceType == 4) && (ComplianceData.Globals.IsFactoryAccess);
            }
        }
        /// <summary>
        /// Get the activation time options.
        /// </summary>
        public List<ActivationTimeOption> Options {
            get {
                if (_options == null) {
                    _options = new List<ActivationTimeOption>();
                    _options.Add(new ActivationTimeOption() { ActivationTime = 24, Label = "24 " + Language.ResX.AppResources.months });
                    _options.Add(new ActivationTimeOption() { ActivationTime = 36, Label = "36 " + Language.ResX.AppResources.months });
                }
                return _options;
            }
        }
        /// <summary>
        /// Get and set the is this view visible?
        /// </summary>
        public bool Visible { get => _visible; set => SetProperty(ref _visible, value); }
        /// <summary>
        /// Get a label for the activation time
        /// </summary>
        public string SelectedTimeLabel { 
            get {
                if (_device == null) { return ""; }
                // A months value in Snapshot1 that matches no option, such as 12, leaves
                // SelectedTime null, and the label shows empty.
                if (SelectedTime == null) { return ""; }
                return SelectedTime.Label;
            } 
        }

        private ActivationTimeOption _SelectedTime;
        /// <summary>
        /// Set and get the selected activation time for the device. This is bound to the UI controls.
        /// </summary>
        public ActivationTimeOption SelectedTime { 
            get => _SelectedTime; 
            set {
                // Runs only when the selection actually changes. The chosen months go into
                // Snapshot1's service information, and HasSettingChanged is called with the
                // device.
                if (SetProperty(ref _SelectedTime, value)) {
                    Log.Debug("EntryComplete: Activation time " + SelectedTime?.Label);
                    if ((Snapshot1 != null) && (SelectedTime != null)) {
                        Snapshot1.ServiceInformation.AllowedActivationTimeMonths = SelectedTime.ActivationTime;
                        Snapshot1.ServiceInformation.HasSettingChanged(Device);
                    }
                    OnPropertyChanged(nameof(SelectedTimeLabel));
                }
            }
        }

        public void Refresh() {
            if (Snapshot1 != null) {
                // Selects the option matching the stored months. Because this goes through the
                // setter, a change of selection also writes the same months back into Snapshot1
                // and calls HasSettingChanged.
                SelectedTime = Options.FirstOrDefault(f => f.ActivationTime == Snapshot1.ServiceInformation.AllowedActivationTimeMonths);
            }
            OnPropertyChanged("");
        }

        public Snapshot1 Snapshot1 { get; set; }
    }

    /// <summary>
    /// Class for displaying, and setting, device type specific maintenance parameters.
    /// </summary>
    public class DeviceSpecific : Compliance.ViewModels.BaseViewModel {
        private IDevice _device;
        private bool _visible;

        public DeviceSpecific() { }

        /// <summary>
        /// Get and set the device for devive type specific sub-routines
        /// </summary>
        public IDevice Device { get => _device; set => _device = value; }
        /// <summary>
        /// Assigned by the page but not read in the members shown here.
        /// </summary>
        public DeviceType DeviceType { get; set; }
        /// <summary>
        /// Get and set Is this view visible?
        /// </summary>
        public bool Visible { get => _visible; set => SetProperty(ref _visible, value); }

        public void Refresh(Compliance.Interfaces.IPageContainer container, StackLayout stack) {
            // Visible takes the bool returned by the device after it has added its device-specific
            // maintenance views to the given container and stack.
            Visible = _device.CreateDeviceSpecificMaintenancViews(container, stack);
        }
    }

    /// <summary>
    /// Class for displaying, and setting, device model..
    /// </summary>
    public class DeviceModel : Compliance.ViewModels.BaseViewModel {
        /// <summary>
        /// Lets a factory user pick the device model from the device's list of model numbers, and
        /// writes a change into the shared DeviceType message.
        /// </summary>
        private IDevice _device;
        private List<ModelOptions> _options;
        private bool _visible;

        public DeviceModel() { }

        /// <summary>
        /// Get and set the device for the device model.
        /// </summary>
        public IDevice Device {
            get => _device;
            set {
                // Options are built from the device, so they are cleared and rebuilt before the
                // current model is looked up in them.
                _options = null;
                _device = value;
                // Picks the option whose number equals the device's current model. A model outside
                // 1 to NumberOfModels leaves SelectedModel null.
                SelectedModel = Options.FirstOrDefault(f => f.Model == _device.DeviceModel);
                // Shown only when the device can write its model number and factory access is
                // active.
                Visible = (_device.canWriteModelNumber) && (ComplianceData.Globals.IsFactoryAccess);
            }
        }
        /// <summary>
        /// Get device model options.
        /// </summary>
        public List<ModelOptions> Options {
            get {
                if (_options == null) {
                    _options = new List<ModelOptions>();
                    if (_device != null) {
                        // Model numbers start at 1. Example: NumberOfModels of 3 gives options 1,
                        // 2 and 3, each labelled with ModelName of its number.
                        for (int i=0; i<_device.NumberOfModels; i++) {
                            _options.Add(new ModelOptions() { Model = i + 1, Label = _device.ModelName(i + 1) });
                        }
                    }
                }
                return _options;
            }
        }
        /// <summary>
        /// Get and set is this view visible?
        /// </summary>
        public bool Visible { get => _visible; set => SetProperty(ref _visible, value); }
        /// <summary>
        /// Get the device model name
        /// </summary>
        public string ModelName {
            get {
                if (_device == null) { return ""; }
                if (SelectedModel == null) { return ""; }
                return SelectedModel.Label;
            }
        }

        private ModelOptions _SelectedModel;
        /// <summary>
        /// Get and set the seleced device model. This is bound to the UI controls.
        /// </summary>
        public ModelOptions SelectedModel { 
            get => _SelectedModel;
            set {
                if (SetProperty(ref _SelectedModel, value)) {
                    Log.Debug("EntryComplete: DeviceModel " + SelectedModel?.Label);
                    if ((DeviceType != null) && (SelectedModel != null)) {
                        // Writes only when the number differs from the one already in DeviceType.
                        // The option list is copied into the message, the number is stored as a
                        // ushort, and the change is flagged.
                        if (DeviceType.Model != SelectedModel.Model) {
                            DeviceType.Options = Options;
                            DeviceType.Model = (ushort)SelectedModel.Model;
                            DeviceType.HasSettingChanged(Device);
                        }
                    }
                    OnPropertyChanged(nameof(ModelName));
                }
            }
        }

        /// <summary>
        /// Refresh the UI controls
        /// </summary>
        public void Refresh() {
            OnPropertyChanged("");
        }

        public CommonComms.DeviceType DeviceType { get; set; }
    }

    /// <summary>
    /// Device serial item: a 10-character serial, with the required prefix taken from the device
    /// and the value read from and written to Snapshot0.
    /// </summary>
    public class DeviceMaintenance : BaseMaintenanceItem {
        public DeviceMaintenance() {
            SerialLength = 10;
        }

        public override IDevice Device { get => base.Device; set {
                base.Device = value;
                // Setting the device also sets the serial prefix that CheckSerialNumber requires.
                SerialPrefix = base.Device.SerialPrefix;
            }
        }
        public Snapshot0 Snapshot0 { get; set; }

        private string _SerialNumber;
        public override string SerialNumber { get => _SerialNumber; set => SetProperty(ref _SerialNumber, value); }

        public override void Refresh() {
            if (Snapshot0 != null) {
                // The backing field is set directly. The change notice then comes from
                // base.Refresh's all-properties event rather than a separate event for
                // SerialNumber.
                _SerialNumber = Snapshot0.SerialNumber.Setting;
            }
            base.Refresh();
        }

        /// <summary>
        /// 10 when a device is set and the serial is neither empty nor the text "Invalid". 0 in
        /// every other case.
        /// </summary>
        public override int Health {
            get {
                if (Device == null) { return 0; }
                int result = 0;
                if (string.IsNullOrEmpty(_SerialNumber)) {
                    result = 10;
                }
                if ("Invalid".Equals(_SerialNumber)) {
                    result = 10;
                }
                return 10 - result;
            }
        }

        /// <summary>
        /// Recheck device serial number and detect errors
        /// </summary>
        /// <returns>Return true if the serial number is okay</returns>
        public override bool EntryComplete() {
            if (Snapshot0 != null) {
                Log.Debug("EntryComplete: DeviceSerialNumber " + _SerialNumber);
                // The edited serial goes into Snapshot0 and is flagged before its format is
                // checked, so a value that fails CheckSerialNumber is still written.
                Snapshot0.SerialNumber.ChangeSetting(_SerialNumber);
                Snapshot0.SerialNumber.HasSettingChanged(Device);
                return CheckSerialNumber();
            }
            // Without Snapshot0 there is nothing to write to, so the entry counts as incomplete.
            return false;
        }
    }
}
