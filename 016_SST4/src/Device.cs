/*
 * Describes the SST4 device family to the shared device framework: fixed capability flags, naming,
 * model-dependent sensor slots, default alarm values and the comms message lists. Changing
 * DeviceModel rebuilds the sensor slots, and pump models add pump messages to the setup list when
 * it is read. The constructor registers setup groups and message objects once; ConnectActions then
 * loads the newest stored event time, which ProcessEvents uses to store only newer device events,
 * in time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance.Data;
using ComplianceDebug;
using ComplianceInterfaces;
using CommonComms;
using Xamarin.Forms;
using Language.ResX;
using CommonDevice;
using SST4.Comms;

namespace SST4
{
    public class Device : BaseDevice
    {
        /// <summary>
        /// Indexed by model number, so entries follow SST4Models order; the empty entry at index 0
        /// is never used by Name or ModelName.
        /// </summary>
        public static string[] ModelNames = new string[] { "", "Micro", "Mini", "Pump" };

        public enum SST4Models
        {
            None,
            Micro,
            Mini,
            Pump
        };
        private IDeviceUpgrader _upgrader;
        private IDeviceLogExtractor _logextractor;

        /// <summary>
        /// Sensor ID 0 gets all sixteen bits set (65535); every other sensor gets 0xFFFF with bits
        /// 2 and 3 cleared, which is 0xFFF3 or 65523.
        /// </summary>
        public override int CanDisableAlarmFilter(ISensorDefinition sensor)
        {
            if (sensor.ID == 0)
                return UInt16.MaxValue;
            else
                return UInt16.MaxValue & ~(1 << 2 | 1 << 3);
        }

        public override ushort DefaultAlarm(ISensorDefinition sensor, int alarm)
        {
            //Serial Number sensor always returns max_int
            if (sensor.ID == 0)
                return UInt16.MaxValue;

            // An entry in the sensor's own DefaultAlarms overrides the type-based default, but
            // only when it exists for this alarm index and is below the sensor maximum.
            if (sensor.DefaultAlarms != null)
                if ((sensor.DefaultAlarms.Length > alarm) && (sensor.DefaultAlarms[alarm] < sensor.Maximum))
                    return sensor.DoubleToValue(sensor.DefaultAlarms[alarm]);

            // AlarmType packs one 3-bit code per alarm, read at bit 3 × alarm. With AlarmType
            // 0x1C, alarm 0 reads code 4 and alarm 1 reads code 3, so a non-CO sensor with Maximum
            // 100 gets 50 and 25 before DoubleToValue.
            switch ((sensor.AlarmType >> (3 * alarm)) & 7)
            {
                case 0x1:
                    return ushort.MaxValue;
                case 0x2:
                    return ushort.MaxValue;
                // Only codes 3 and 4 produce a level, and CO sensors use fixed 18 and 22 instead
                // of a share of Maximum; every other code, including unlisted ones, returns
                // ushort.MaxValue.
                case 0x3:
                    if (sensor.ComplianceType == ComplianceType.CO)
                        return sensor.DoubleToValue(18);
                    else
                        return sensor.DoubleToValue(sensor.Maximum * 0.25);
                case 0x4:
                    if (sensor.ComplianceType == ComplianceType.CO)
                        return sensor.DoubleToValue(22);
                    else
                        return sensor.DoubleToValue(sensor.Maximum * 0.5);
                case 0x5:
                    return ushort.MaxValue;
                case 0x6:
                    return ushort.MaxValue;
            }
            return ushort.MaxValue;
        }

        public override Boolean canWriteModelNumber => true;

        public override string SerialPrefix
        {
            get
            {
                return "508";
            }
        }

        /// <summary>
        /// Model 0 yields plain "SST4"; other models append their ModelNames entry, so model 2
        /// gives "SST4-Mini".
        /// </summary>
        public override string Name
        {
            get
            {
                if (DeviceModel == (int)SST4Models.None)
                    return "SST4";
                else
                    return "SST4-" + ModelNames[DeviceModel];
            }
        }

        /// <summary>
        /// Unlike Name, model 0 maps to "None" rather than to the empty ModelNames entry.
        /// </summary>
        public override string ModelName(int model)
        {
            if (model == (int)SST4Models.None)
                return "None";
            else
                return ModelNames[model];
        }

        public override Boolean hasBattery
        {
            get { return true; }
        }

        public override Boolean hasPCB
        {
            get { return true; }
        }

        public override Boolean hasPump
        {
            get { return DeviceModel == (int)SST4Models.Pump; }
        }

        public override Boolean hasFilterTest
        {
            get { return false; }
        }

        public override string LongName
        {
            get
            {
                return " ";
            }
        }

        public override Boolean hasHealth
        {
            get
            {
                return true;
            }
        }

        public override Boolean hasMaintenance
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Pads the model number to two digits, so the Pump model gives "SST4-03" and model 0 gives
        /// "SST4-00".
        /// </summary>
        public override string SettingName
        {
            get
            {
                return "SST4-" + DeviceModel.ToString("00");
            }
        }

        public override IDeviceUpgrader Upgrader
        {
            get { return _upgrader; }
        }

        public override IDeviceLogExtractor LogExtractor
        {
            get { return _logextractor; }
        }

        public override bool HasBLE
        {
            get
            {
                return false;
            }
        }

        public override bool HasExtendedAlarms
        {
            get 
            {
                return true;
            }
        }

        public override int BaseDeviceType => 5;

        private int _DeviceModel;
        /// <summary>
        /// The setter calls SetSensorOptions, so every model change replaces SensorSlots with a
        /// fresh layout for that model.
        /// </summary>
        public override int DeviceModel
        {
            get
            {
                return _DeviceModel;
            }

            set
            {
                _DeviceModel = value;
                SetSensorOptions();
            }
        }

        /// <summary>
        /// The low byte holds the base type 5 and the model sits in the next byte, so the Pump
        /// model (3) gives 5 | 768 = 773, hex 0x0305.
        /// </summary>
        public override int DeviceType => BaseDeviceType | (DeviceModel << 8);

        public override Boolean HasModels
        {
            get
            {
                return true;
            }
        }

        public override Boolean IsFixedSensor
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Equals the highest enum value, 3, so None is not counted as a model.
        /// </summary>
        public override int NumberOfModels
        {
            get
            {
                return (int)SST4Models.Pump;
            }
        }

        List<ICommsMessage> _dm;
        public override List<ICommsMessage> DeviceSetupMessages
        {
            get
            {
                // For pump models, bit 1 of pump_found records an existing PumpConfig and bit 2 an
                // existing PumpHealth, so only missing ones are appended and repeated reads add no
                // duplicates. The shared list is changed in place and returned.
                if (hasPump)
                {
                    Int32 pump_found = 0;
                    foreach (ICommsMessage message in _dm)
                    {
                        if (message.GetType() == typeof(PumpConfig))
                            pump_found |= 1;
                        if (message.GetType() == typeof(Comms.PumpHealth))
                            pump_found |= 2;
                    }
                    if ((pump_found & 1) == 0)
                        _dm.Add(new PumpConfig());
                    if ((pump_found & 2) == 0)
                        _dm.Add(new Comms.PumpHealth());
                }
                return _dm;
            }
        }

        List<ICommsMessage> _em;
        public override List<ICommsMessage> EventLogMessages
        {
            get
            {
                return _em;
            }
        }

        /// <summary>
        /// Builds four sensor slots, each list starting with sensor ID 0. Slot 1 depends on the
        /// model: None offers only ID 0, Micro adds 7, Mini adds 1 and 6, Pump adds 1, 6 and 7.
        /// Slots 2 to 4 are the same for every model.
        /// </summary>
        private void SetSensorOptions()
        {
            // A new list replaces the old one, so slots from a previous model never linger.
            SensorSlots = new List<ISensorSlot>();
            List<ISensorDefinition> clist = new List<ISensorDefinition>();
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 0));
            switch (DeviceModel)
            {
                case (int)SST4Models.Micro:
                    clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 7));
                    break;
                case (int)SST4Models.Mini:
                    clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 1));
                    clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 6));
                    break;
                case (int)SST4Models.Pump:
                    clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 1));
                    clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 6));
                    clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 7));
                    break;
            }
            SensorSlots.Add(new SensorSlot() { Location = "Sensor", SlotNumber = 1, OptionalSensors = clist });
            clist = new List<ISensorDefinition>();
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 0));
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 44));
            SensorSlots.Add(new SensorSlot() { Location = "Sensor", SlotNumber = 2, OptionalSensors = clist });
            clist = new List<ISensorDefinition>();
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 0));
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 48));
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 49));
            SensorSlots.Add(new SensorSlot() { Location = "Sensor", SlotNumber = 3, OptionalSensors = clist });
            clist = new List<ISensorDefinition>();
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 0));
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 47));
            clist.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 56));
            SensorSlots.Add(new SensorSlot() { Location = "Sensor", SlotNumber = 4, OptionalSensors = clist });
        }

        public Device()
        {
            Setup = new List<IDeviceSetupGroup>();
            SensorSlots = new List<ISensorSlot>();
            Changes = new List<ISettingChanged>();
            _dm = new List<ICommsMessage>();
            _em = new List<ICommsMessage>();
            Setup.Add(new FileFunctionSetup());
            Setup.Add(new DeviceIdentification());
            Setup.Add(new FunctionSettings());
            Setup.Add(new SensorSetup());
            Setup.Add(new CalAndBump());
            Setup.Add(new HealthData());
            Setup.Add(new PumpSettings());
            // DeviceModel is still 0 here, so this builds the None layout until a model is
            // assigned.
            SetSensorOptions();
            HealthProvider = new HealthProvider();
            _upgrader = new Upgrader();
            _logextractor = new DataLog.LogExtractor();

            // Every message type listed by the CalAndBump and FunctionSettings groups is created
            // here; PumpConfig is left to DeviceSetupMessages.
            _dm = new List<ICommsMessage>();
            LogConfig log = new LogConfig();
            _dm.Add(log);
            Indicators ind = new Indicators();
            _dm.Add(ind);
            FilterConfig fil = new FilterConfig();
            _dm.Add(fil);
            BumpConfig bump = new BumpConfig();
            _dm.Add(bump);
            ExpiryConfig exp = new ExpiryConfig();
            _dm.Add(exp);
            CommonComms.ComplianceConfig comp = new CommonComms.ComplianceConfig();
            _dm.Add(comp);
            Snapshot1 snap1 = new Snapshot1();
            _dm.Add(snap1);
            _dm.Add(new CalibrationHealth());
            _dm.Add(new UnlockCode());
            _dm.Add(new Comms.FunctionSettings());
            _dm.Add(new Comms.UserSettings());

            _em = new List<ICommsMessage>();
            _em.Add(new SST4AllEvents { Offset = 0, Sending = true });
        }

        /// <summary>
        /// Returns null for every message type; no device-specific message is mapped for SST4.
        /// </summary>
        public override ICommsMessage GetCommsMessage(DeviceSpecificMessageList message_type)
        {
            return null;
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it. It takes the current sensor of each
        /// slot, lets every SST4AllEvents message decode its events against them, keeps only events
        /// newer than LastDeviceEventTime, stores them oldest first and then trims the stored log.
        /// </summary>
        public override async void ProcessEvents()
        {
            Log.Debug("SST4 ProcessEvents");
            List<SensorConfig> csn = new List<SensorConfig>();
            List<object> sso = DeviceIdentification.GetDeviceMessages(this, typeof(CommonComms.SensorSnapshot));
            // Indexes 0 to 3 cover the four slots SetSensorOptions creates.
            for (Int32 i = 0; i < 4; i++)
            {
                csn.Add(SensorHelper.GetSlotCurrentSensor(this, i));
            }
            List<IEventLog> el = new List<IEventLog>();

            List<object> dms = DeviceIdentification.GetDeviceMessages(this, typeof(SST4AllEvents));
            Log.Debug("SST4 ProcessEvents - processing " + dms.Count.ToString() + " event messages");
            foreach (object o in dms)
            {
                SST4AllEvents msg = o as SST4AllEvents;
                Log.Debug("SST4 ProcessEvents - processing " + msg.Events.Count.ToString() + " events in message");
                msg.ProcessEvents(csn);
                // Equal timestamps are skipped too, so an event sharing the newest stored
                // timestamp is dropped; with LastDeviceEventTime 0 only events stamped 0 are
                // dropped.
                foreach (IEventLog e in msg.Events)
                {

                    //skip any events stored inside the database
                    if (e.TimeStamp <= LastDeviceEventTime)
                    {
                        Log.Debug("SST4 ProcessEvents: older event skipped");
                        continue;
                    }

                    el.Add(e);
                }
            }
            Log.Debug("SST4 ProcessEvents: " + el.Count.ToString() + " events to store");
            if (el.Count == 0)
                return;

            // Sorting makes storage order follow time regardless of message order; each AddEvent
            // is awaited before the next, and DeleteExcess runs only after all are stored.
            List<IEventLog> ql = el.OrderBy(f => f.TimeStamp).ToList();
            foreach (IEventLog e in ql)
            {
                await Compliance.Data.EventLog.AddEvent(this, e as EventLog, false);
            }
            await Compliance.Data.EventLog.DeleteExcess(this);
        }

        /// <summary>
        /// ResetLastEvent is async void, so ConnectActions returns before LastDeviceEventTime is
        /// refreshed from the database.
        /// </summary>
        public override void ConnectActions()
        {
            base.ConnectActions();
            ResetLastEvent();
        }

        /// <summary>
        /// Sets LastDeviceEventTime from the newest stored event for this device, or to 0 when none
        /// exists, so a device with no stored history keeps all its nonzero-stamped events.
        /// </summary>
        public async void ResetLastEvent()
        {
            EventLog eld = await EventLog.GetLastDeviceEvent(this);
            if (eld != null)
            {
                Log.Debug("ResetLastEvent: Last event time is " + eld.Date.ToString("dd/MMM/yyyy HH:mm:ss"));
                LastDeviceEventTime = eld.TimeStamp;
            }
            else
            {
                Log.Debug("ResetLastEvent: Last event time is 0");
                LastDeviceEventTime = 0;
            }
        }

        /// <summary>
        /// ProcessEvents uses this as its cutoff: only events with a larger TimeStamp are stored.
        /// </summary>
        public UInt32 LastDeviceEventTime { get; set; }
        public Int32 TotalEvents { get; set; }
    }
}
