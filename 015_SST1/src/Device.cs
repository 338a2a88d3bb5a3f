using System;
using System.Collections.Generic;
using Xamarin.Forms.Xaml;
using CommonDevice;
using ComplianceInterfaces;
using ComplianceDebug;
using Xamarin.Forms;
using SST1.Views;
using CommonComms;
using System.Linq;
using Rg.Plugins.Popup.Contracts;

namespace SST1
{
    /// <summary>
    /// One SST1 family device: model-specific naming, default alarm levels, setup pages and the
    /// message lists used for scan, post-scan, event log and maintenance.
    /// </summary>
    public class Device : BaseDevice
    {
        /// <summary>
        /// Indexed by DeviceModel to give the sensor ID for that model; entry 0 is the generic
        /// model with the empty sensor. Models 20 and 21 both map to sensor 66. Any model at or
        /// past the array length is treated as unknown by every reader of this table.
        /// </summary>
        readonly int[] ModelToSensor = new int[] { 0, 47, 44, 48, 49, 50, 51, 62, 63, 52, 53, 54, 55, 56, 57, 60, 58, 59, 61, 64, 66, 66, 67, 68, 69 };

        IDeviceUpgrader _upgrader;
        IDeviceLogExtractor _logextractor;

        int _DeviceModel;
        public override string SerialPrefix { get { return "507"; } }

        private List<ICommsMessage> _dm;
        private List<ICommsMessage> _pm;
        private List<ICommsMessage> _maintenance_messages;

        public override string Name
        {
            get
            {
                // Model 0 is the generic entry; others are named by a two-digit model suffix, e.g.
                // model 7 gives "SST1-1007".
                if (DeviceModel == 0)
                    return "SST1";
                else
                    return "SST1-10" + DeviceModel.ToString("00");
            }
        }

        public override int CanDisableAlarmFilter(ISensorDefinition sensor)
        {
            return 0xfff3;
        }
        public override ushort DefaultAlarm(ISensorDefinition sensor, int alarm)
        {
            // Each alarm takes three bits of AlarmType, so alarm 1 reads bits 3-5; e.g. AlarmType
            // 0x1A gives type 2 for alarm 0 and type 3 for alarm 1.
            int tt = (sensor.AlarmType >> (3 * alarm)) & 0x07;

            // AlarmFilter bit (type - 1) enables that alarm type; a disabled type yields 0xffff. A
            // type of 0 shifts by -1, which C# masks to bit 31.
            if ((AlarmFilter & (1 << (tt - 1))) == 0)
                return 0xffff;

            // Types 5 and 6 always return 0xffff, before any sensor default is considered.
            if (tt == 5 || tt == 6)
                return 0xffff;

            // A sensor default is used only when it lies below the sensor maximum; otherwise the
            // type-based fallback below applies.
            if (sensor.DefaultAlarms != null && sensor.DefaultAlarms.Length > alarm && sensor.DefaultAlarms[alarm] < sensor.Maximum)
                return sensor.DoubleToValue(sensor.DefaultAlarms[alarm]);

            switch (tt)
            {
                case 1: return 0xffff;
                case 2: return 0xffff;
                case 3:
                    // O2 sensors use the fixed levels 18.0 and 22.0; others use a
                    // quarter and half of the maximum, e.g. 25 and 50 for a maximum of 100.
                    if (sensor.ComplianceType == ComplianceType.O2)
                        return sensor.DoubleToValue(18.0);
                    return sensor.DoubleToValue(sensor.Maximum / 4);
                case 4:
                    if (sensor.ComplianceType == ComplianceType.O2)
                        return sensor.DoubleToValue(22.0);
                    return sensor.DoubleToValue(sensor.Maximum / 2);
                case 5: return 0xffff;
                case 6: return 0xffff;
            }

            return 0xffff;
        }


        /// <summary>
        /// Model 0 upgrades as "(Any)"; specific models add the label of the one fixed sensor when
        /// it is known.
        /// </summary>
        public override string NameForUpgrade
        {
            get
            {
                string tt = Name;
                if (DeviceModel == 0)
                    return tt + " (Any)";
                else
                {
                    if (SensorSlots.Count == 0)
                        return tt;
                    if (SensorSlots[0].OptionalSensors.Count == 0)
                        return tt;
                    return tt + " (" + SensorSlots[0].OptionalSensors[0].Label + ")";
                }
            }
        }

        public override string LongName
        {
            get
            {
                if (SensorSlots.Count == 0)
                    return Name;
                if (SensorSlots[0].OptionalSensors.Count == 0)
                    return Name;
                return SensorSlots[0].OptionalSensors[0].LongLabel;
            }
        }

        public override bool hasFilterTest 
        {
            get 
            {
                // Models past the table have no filter test; only sensor 44 has one.
                if (DeviceModel >= ModelToSensor.Length)
                    return false;
                return ModelToSensor[DeviceModel] == 44;
            }
        }


        /// <summary>
        /// the upgrader for devices
        /// </summary>
        public override IDeviceUpgrader Upgrader { get { return _upgrader; } }

        /// <summary>
        /// the log extractor for devices
        /// </summary>
        public override IDeviceLogExtractor LogExtractor { get { return _logextractor; } }
        
        /// <summary>
        /// return the generic device type for this this device.  This defines what version of software will
        /// be used to upgrade the device when upgrading.
        /// </summary>
        public override int BaseDeviceType { get { return 4; } }

        /// <summary>
        ///  Name of the device type for display as a setting (no spaces).
        /// </summary>
        public override string SettingName { get { return "SST1-10" + DeviceModel.ToString("00"); } }

        /// <summary>
        /// return true if device has BLE capability 
        /// Really should be getting this info from the device - but we don't yet have a way to access non device
        /// specific messages when in paired mode - especially if the device doesn't support BLE
        /// </summary>
        public override bool HasBLE { get { return false; } }
        /// <summary>
        /// Return true if the device has extended alarms
        /// </summary>
        public override bool HasExtendedAlarms { get { return false; } }

        /// <summary>
        /// Return true if the device has multiple models
        /// </summary>
        public override bool HasModels { get { return true; } }

        /// <summary>
        /// Identify device type - may have a model similar to 144 for the 1440 where
        /// use the base device type plus a model number
        /// </summary>
        public override int DeviceType { get { return BaseDeviceType | DeviceModel << 8; } }

        /// <summary>
        /// True if this device type uses health
        /// </summary>
        public override bool hasHealth { get { return true; } }
        /// <summary>
        /// True if this device has a maintenance section
        /// </summary>
        public override bool hasMaintenance { get { return true; } }
        /// <summary>
        /// True if this device has a pump
        /// </summary>
        public override bool hasPump { get { return false; } }
        /// <summary>
        /// True if this device has a pcb for health
        /// </summary>
        public override bool hasPCB { get { return true; } }
        /// <summary>
        /// True if this device has a battery for health
        /// </summary>
        public override bool hasBattery { get { return true; } }
        
        /// <summary>
        /// the model number with devices having multiple models
        /// </summary>
        public override int DeviceModel 
        { 
            // The setter rebuilds SensorSlots, so any slot list read earlier goes stale after a
            // model change.
            get { return _DeviceModel;  }
            set 
            { 
                _DeviceModel = value;
                // this means sensors will be available for the specific model.
                SetSensorOptions();
            }
        }

        /// <summary>
        /// True of this device type has a fixed sensor that cannot be changed.
        /// </summary>
        public override bool IsFixedSensor { get { return true; } }

        /// <summary>
        /// return the alarm filter
        /// </summary>
        public override int AlarmFilter
        {
            // Only the low four type bits are kept; detector mode further drops types 1 and 2
            // (mask 0xc). Without a UnitSetting message the full four bits apply.
            get
            {
                SST1.Comms.UnitSetting us = DeviceIdentification.GetDeviceMessage<SST1.Comms.UnitSetting>(this);
                if (us == null)
                    return base.AlarmFilter & 0xf;
                if (us.DetectorMode)
                    return base.AlarmFilter & 0xc;
                return base.AlarmFilter & 0xf;
            }
        }


        /// <summary>
        /// messages used to read/write values for all the device setup messages - these should not be destructive
        /// </summary>
        public override List<ICommsMessage> DeviceSetupMessages { get { return _dm; } }

        /// <summary>
        /// messages that are sent to a device after a scan is completed. These are used to update the device after
        /// a scan is done. The POST_SCAN_VALIDATE is also sent if there is a conflict of device data.
        /// </summary>
        public override List<ICommsMessage> PostScanMessages { get { return _pm; } }

        /// <summary>
        /// messages that are required to perform maintenance - and return device to normal operational usage
        /// </summary>
        public override List<ICommsMessage> MaintenanceMessages { get { return _maintenance_messages; } }

        /// <summary>
        /// Fixed at 24 even though the model table holds 25 entries.
        /// </summary>
        public override int NumberOfModels
        {
            get
            {
                return 24;
            }
        }

        List<ICommsMessage> _em;
        public override List<ICommsMessage> EventLogMessages 
        { 
            get 
            {
                // Note, firmware versions prior to 0.5 had an incorrecet register map that
                // meant they did not have the extended event log that was added then
                //Tracking Log		0xC00 – 0xC09	EventLog
                //Extended Tracking Log	0xC0a – 0xC35	EventLog
                // extended events are 8 - 63. Extended need to be written to address 0xC0a-0xc59
                // Behaviour will be different for these smaller logs 0 - 7 can be captured, 
                // 8 - 63 cannot - so this can be used as a fix.

                if (VersionNumber < 0.5)
                {
                    List<ICommsMessage> pp = new List<ICommsMessage>();
                    foreach (ICommsMessage ev in _em)
                    {
                        if (ev is SST1.Comms.EventLog)
                        {
                            if ((ev as SST1.Comms.EventLog).Index < 8)
                            {
                                pp.Add(ev);
                            }
                        }
                        else
                        {
                            pp.Add(ev);
                        }
                    }
                    return pp;
                }
                return _em;
            }
        }


        /// <summary>
        /// constructor used by the main deviceconfigurations view 
        /// </summary> 
        public Device()
            : base()
        {
            // Collections are created before SetSensorOptions and the message lists are filled,
            // because those steps add to them.
            Setup = new List<IDeviceSetupGroup>();
            SensorSlots = new List<ISensorSlot>();
            Changes = new List<ISettingChanged>();
            _dm = new List<ICommsMessage>();
            _em = new List<ICommsMessage>();
            _pm = new List<ICommsMessage>();

            // Setup groups are added in the order the setup pages appear.
            Setup.Add(new FileFunctionSetup());
            Setup.Add(new DeviceIdentification());
            Setup.Add(new FunctionSettings());
            Setup.Add(new SensorSetup());
            Setup.Add(new HealthData());
            Setup.Add(new FactorySettings());

            SetSensorOptions();

            HealthProvider = new HealthProvider();

            _upgrader = new SST1.Upgrade.Upgrader();

            BumpConfig bump = new BumpConfig();
            _dm.Add(bump);

            ExpiryConfig expiry = new ExpiryConfig();
            _dm.Add(expiry);

            // this has to be here - we need it to make sure we have the register map for some
            // devices that use 0 as the default address for the C0 device type
            ComplianceConfig cc = new ComplianceConfig();
            _dm.Add(cc);

            Snapshot1 snapshot = new Snapshot1();
            _dm.Add(snapshot);

            _dm.Add(new CalibrationHealth());
            _dm.Add(new SST1.Comms.UnitSetting());
            _dm.Add(new SST1.Comms.Versions());
            _dm.Add(new UnlockCode());

            // _em is created again here, replacing the empty list made above; Versions comes first
            // so the byte order is known when the log is processed.
            _em = new List<ICommsMessage>();
            _em.Add(new SST1.Comms.Versions());
            // read the 10 entries
            for (int i = 0; i < 10; i++)
                _em.Add(new SST1.Comms.EventLog { Index = i });

            // Sent after every scan: a ResetCompliance write with mode 1.
            SST1.Comms.ResetCompliance resetMessage = new SST1.Comms.ResetCompliance();
            resetMessage.Mode = 1;
            resetMessage.Sending = true;
            _pm.Add(resetMessage);

            _maintenance_messages = new List<ICommsMessage>();
            _maintenance_messages.Add(new SST1.Comms.LockFaultState());
        }

        /// <summary>
        /// create a device slot that includes the correct optional sensor for the 
        /// current device type.
        /// </summary>
        private void SetSensorOptions()
        {
            SensorSlots = new List<ISensorSlot>();
            List<ISensorDefinition> l = new List<ISensorDefinition>();
            // An unknown model falls back to sensor ID 0. FirstOrDefault may add null to the slot
            // if no definition matches.
            if (DeviceModel >= ModelToSensor.Length)
            {
                // unknown device - use the empty sensor entry
                l.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 0));
            }
            else
            {
                l.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == ModelToSensor[DeviceModel]));
            }

            SensorSlots.Add(new SensorSlot { Location="Sensor", SlotNumber = 1, OptionalSensors = l });
        }

        public override ICommsMessage GetCommsMessage(DeviceSpecificMessageList message_type)
        {
            return null;
        }


        /// <summary>
        /// Get the events from the hardware log
        /// </summary>
        public override async void ProcessEvents()
        {
            Log.Debug("SST1 ProcessEvents", "ProcessEvents");

            // detect and log the device events
            object vo = DeviceIdentification.GetDeviceMessage(this, typeof(SST1.Comms.Versions));
            if (vo == null)
            {
                Log.Debug("SST1 ProcessEvents: Missing versions message", "ProcessEvents");
                // Without a Versions message the log is decoded as big-endian.
                IsBigEndian = true;
            }
            else
            {
                IsBigEndian = (vo as SST1.Comms.Versions).IsBigEndian;
            }

            Log.Debug("SST1 ProcessEvents: IsBigEndian: "+IsBigEndian.ToString(), "ProcessEvents");

            List<SST1.Comms.SST1EventLog> all = new List<SST1.Comms.SST1EventLog>();
            foreach (object o in DeviceIdentification.GetDeviceMessages(this, typeof(SST1.Comms.EventLog)))
            {
                SST1.Comms.EventLog oo = o as SST1.Comms.EventLog;
                Log.Debug("SST1 ProcessEvents in message "+oo.Index.ToString(), "ProcessEvents");
                // Each EventLog message holds 10 entries; entries that decode to null are skipped.
                for (int i = 0; i < 10; i++)
                {
                    SST1.Comms.SST1EventLog ee = oo.GetLogEntry(i, IsBigEndian);
                    if(ee!=null)
                        all.Add(ee);
                }
            }
            // processing the events can calculate dose/getmax895 before the records are sorted and full set of calibration data 
            //have been processed
            CommonComms.SensorConfig st = SensorHelper.GetSlotCurrentSensor(this, 0);
            // Raw entries are ordered by time before processing, because Process can derive values
            // from earlier entries.
            all = all.OrderBy(f => f.TimeStamp).ToList();
            List<SST1.Comms.SST1EventLog> en = new List<SST1.Comms.SST1EventLog>();

            Log.Debug("SST1 Logging "+all.Count.ToString()+" events", "ProcessEvents");

            foreach (SST1.Comms.SST1EventLog evo in all)
            {
                en.AddRange(evo.Process(st));
            }

            // sort all by time stamp again then log the events to the database
            // ensure we are capturing any generated events if required.
            en = en.OrderBy(f => f.TimeStamp).ToList();


            foreach (SST1.Comms.SST1EventLog e in en)
            {
                // Events are stored one at a time in time order, then the store is trimmed to its
                // limit.
                await Compliance.Data.EventLog.AddEvent(this, e.TimeStamp, e.Event, e.Detail, 1);
            }
            await Compliance.Data.EventLog.DeleteExcess(this);
        }

        public bool IsBigEndian { get; set; }


        public override bool CreateDeviceSpecificMaintenancViews(Compliance.Interfaces.IPageContainer container, StackLayout stack)
        {
            stack.Children.Clear();
            Views.Maintenance maintView = new Views.Maintenance(container);
            stack.Children.Add(maintView);
            // The maintenance view is always added, but true is returned only for factory or
            // service access.
            return ComplianceData.Globals.IsFactoryAccess || ComplianceData.Globals.IsServiceAccess;
        }
    }
}
