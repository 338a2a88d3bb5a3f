/*
 * Describes this monitor model to the shared device framework through fixed capability flags and
 * identity strings, plus setup groups, two sensor slots and message lists that are built once in
 * the constructor. The seven setup messages in _dm are instances of exactly the types that the
 * FunctionSettings and CalAndBump groups list in SettingMessages. _em holds six event log messages
 * with indexes 0 to 5. ProcessEvents later takes the event log messages gathered for the device,
 * merges their entries in time order, stores them and then trims the stored log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ComplianceInterfaces;
using CommonDevice;
using CommonComms;
using Compliance.Interfaces;
using ComplianceDebug;
using Compliance.Data;

namespace PDMPRO
{
    public class Device : CommonDevice.BaseDevice, ComplianceInterfaces.IBLEDevice, IDevice
    {
        private IDeviceUpgrader _upgrader;
        private IDeviceLogExtractor _logextractor;
        /// <summary>
        /// Setup messages, filled only in the constructor and returned by DeviceSetupMessages.
        /// </summary>
        private List<ICommsMessage> _dm;
        /// <summary>
        /// Event log messages, one for each index from 0 to 5, returned by EventLogMessages.
        /// </summary>
        private List<ICommsMessage> _em;

        public override bool hasFilterTest
        {
            get
            {
                return true;
            }
        }

        public override string SerialPrefix
        {
            get
            {
                return "502";
            }
        }

        public override string Name
        {
            get { return "PDM+ PRO"; }
        }

        public override string SettingName
        {
            get { return "PDMplusPRO"; }
        }

        public override bool HasBLE
        {
            get { return true; }
        }

        /// <summary>
        /// Returns the base type, so DeviceType and BaseDeviceType both give 2.
        /// </summary>
        public override int DeviceType
        {
            get { return BaseDeviceType; }
        }

        public override bool supportedOnEnforcer
        {
            get
            {
                return false;
            }
        }

        public string PIN { get; set; }

        public string ConnectionId { get; set; }

        public override int BaseDeviceType
        {
            get { return 2; }
        }

        public override bool HasExtendedAlarms
        {
            get
            {
                return true;
            }
        }

        public override bool HasModels
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// A plain stored value; HasModels returns false for this device.
        /// </summary>
        public override int DeviceModel
        {
            get; set;
        }

        public override IDeviceUpgrader Upgrader
        {
            get
            {
                return _upgrader;
            }
        }

        public override IDeviceLogExtractor LogExtractor
        {
            get
            {
                return _logextractor;
            }
        }

		public override bool IsFixedSensor
		{
			get
			{
				return false;
			}
		}

        public override bool hasHealth
        {
            get
            {
                return false;
            }
        }
        public override bool hasMaintenance
        {
            get
            {
                return true;
            }
        }
        public override bool hasPump
        {
            get
            {
                return false;
            }
        }
        public override bool hasBattery
        {
            get
            {
                return false;
            }
        }
        public override bool hasPCB
        {
            get
            {
                return false;
            }
        }

        public override List<ICommsMessage> DeviceSetupMessages { get { return _dm; } }
        public override List<ICommsMessage> EventLogMessages { get { return _em; } }

        /// <summary>
        /// Builds all per-device state; Setup, SensorSlots, DeviceSetupMessages and
        /// EventLogMessages are filled only here.
        /// </summary>
        public Device() : base()
        {
            _upgrader = new Upgrade.Upgrader();
            _logextractor = new Datalog.LogExtractor();

            this.Setup = new List<IDeviceSetupGroup>();
            Changes = new List<ISettingChanged>();
            this.Setup.Add(new FileFunctionSetup());
            this.Setup.Add(new DeviceIdentification());
            this.Setup.Add(new FunctionSettings());
            this.Setup.Add(new SensorSetup());
            this.Setup.Add(new CalAndBump());

            SensorSlots = new List<ISensorSlot>();
            List<ISensorDefinition> Sensors = new List<ISensorDefinition>();
            // Each slot offers sensor definitions looked up by ID, and ID 0 is offered in both
            // slots.
            Sensors.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 0));
            Sensors.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 70));
            SensorSlots.Add(new SensorSlot() { Location = "O2", SlotNumber = 1, OptionalSensors = Sensors });

            Sensors = new List<ISensorDefinition>();
            Sensors.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 0));
            Sensors.Add(SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == 43));
            SensorSlots.Add(new SensorSlot() { Location = "CO2", SlotNumber = 2, OptionalSensors = Sensors });

            // One instance for each setup message type that the two setup groups name.
            _dm = new List<ICommsMessage>();
            LogConfig lc = new LogConfig();
            _dm.Add(lc);
            Indicators ind = new Indicators();
            _dm.Add(ind);
            ActiveCalibration ac = new ActiveCalibration();
            _dm.Add(ac);
            FilterConfig fc = new FilterConfig();
            _dm.Add(fc);
            BumpConfig bc = new BumpConfig();
            _dm.Add(bc);
            ExpiryConfig ec = new ExpiryConfig();
            _dm.Add(ec);
            CommonComms.ComplianceConfig id = new CommonComms.ComplianceConfig();
            _dm.Add(id);

            _em = new List<ICommsMessage> ();
            // Six messages with indexes 0 to 5; ProcessEvents reads up to 16 entries from each, so
            // one pass handles at most 96 events.
            for (int i = 0; i < 6; i++)
            {
                _em.Add(new Comms.EventLog() { Index = i });
            }

            HealthProvider = new HealthProvider();
        }

        /// <summary>
        /// The switch has only a default case, so every message_type gives null.
        /// </summary>
        public override ICommsMessage GetCommsMessage(DeviceSpecificMessageList message_type)
        {
            switch (message_type)
            {
                default:
                    return null;
            }
        }

        /// <summary>
        /// Takes the EventLog messages that DeviceIdentification.GetDeviceMessages returns for this
        /// device, flattens their entries into one list, stores them and then trims the stored log.
        /// </summary>
        public async override void ProcessEvents()
        {
            Log.Debug("PDM+PRO ProcessEvents");
            List<EventLog> logentries = new List<EventLog>();
            List<object> IDResults;
            IDResults = DeviceIdentification.GetDeviceMessages(this, typeof(Comms.EventLog));
            foreach (object r in IDResults)
            {
                Comms.EventLog el = r as Comms.EventLog;
                Log.Debug("PDM+PRO ProcessEvents in message " + el.Index);
                // Each message is read at positions 0 to 15, and positions that give null are
                // skipped.
                for (int count = 0; count < 16; count++)
                {
                    EventLog ev = el.GetLogEntry(count);
                    if (ev != null)
                    {
                        logentries.Add(ev);
                    }
                }
            }
            // Ok, now we have to clean up the events and add to DB

            logentries = logentries.OrderBy(f => f.TimeStamp).ToList();
            Log.Debug("PDM+PRO Logging " + logentries.Count.ToString() + " events");
            foreach (EventLog ev in logentries)
            {
                // Each add is awaited before the next one starts, so events are stored in sorted
                // order; false is passed for every event.
                await EventLog.AddEvent(this, ev, false);
            }
            // This runs only after every event has been added, so the trim also sees the new
            // entries.
            await EventLog.DeleteExcess(this);
        }
    }
}
