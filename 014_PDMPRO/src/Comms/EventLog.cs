/*
 * Fetches event-log pages from the device and turns their 8-byte records into displayable entries.
 * EventLog sends command 0x75 with the page Index and keeps the raw reply in Data. GetLogEntry
 * cuts out one record, rejects empty slots and passes the bytes to EventReadingFactory, which
 * picks an EventReading subclass from the record's first byte. Each subclass supplies the event's
 * name and, where the record carries detail, formats it through EventData for separated output or
 * EventDataAsString for display.
 */
using System;
using System.Linq;
using System.Text;
using ComplianceInterfaces;
using CommonComms;
using ComplianceData;
using Compliance.Data;
using Xamarin.Forms;

namespace PDMPRO.Comms
{
    /// <summary>
    /// Fetch an Event Log.
    /// This is repeated with successive indexes until all the entries have been retrieved.
    /// </summary>
    public class EventLog : CommsMessage
    {
        /// <summary>
        /// Length is preset to 1, matching the one-byte Index payload that GetBytes builds.
        /// </summary>
        public EventLog()
        {
            base.Command = 0x75;
            Length = 1;
        }

        /// <summary>
        /// This is the sequence number of the event log fetch so that the device can pick up from where it
        /// left off.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Index is cast to a byte, so only its low eight bits go out: index 256 is sent as 0.
        /// </summary>
        public override Byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Data = new byte[1];
            Length = 1;
            Data[0] = (Byte)Index;
            return base.GetBytes(route, no_pin);
        }

        /// <summary>
        /// Nothing is decoded here. The records stay in Data and are read later through
        /// GetLogEntry.
        /// </summary>
        public override bool ProcessResponse()
        {
            //This method comes back with the raw data.
            if (base.ProcessResponse())
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The offset argument is a record number, not a byte position. Record 3 starts at byte 24,
        /// its timestamp comes from bytes 25 to 28 in the platform's byte order, and the reply must
        /// hold at least 32 bytes for it to be read.
        /// </summary>
        public Compliance.Data.EventLog GetLogEntry(int offset)
        {
            Compliance.Data.EventLog entry = new Compliance.Data.EventLog();
            // Source is set before the checks, but an entry that fails them is dropped and null is
            // returned instead.
            entry.Source = 1;
            offset = offset * 8;
            // A record past the end of a short reply counts as an empty slot.
            if ((Data == null) || (offset + 8 > Data.Length))
            {
                return null;
            }
            entry.TimeStamp = BitConverter.ToUInt32(Data, offset + 1);
            // A timestamp of all zeros or all ones marks a slot with no event, so no reading
            // object is built for it.
            if ((entry.TimeStamp == 0) || (entry.TimeStamp == 0xFFFFFFFF))
            {
                return null;
            }
            else
            {
                var d = new Byte[8];
                Array.Copy(Data, offset, d, 0, 8);
                // The whole 8-byte record, event code included, is handed over, and the chosen
                // subclass decides how the rest is read.
                EventReading r = EventReadingFactory.GetEventReading(d);
                entry.Event = r.EventAsString;
                entry.Detail = r.EventDataAsString;
            }
            return entry;
        }
    }


    /// <summary>
    /// Maps the event code in byte 0 of a record to the EventReading subclass that names and
    /// formats it. Events that exist per channel, such as calibration, bump, alarm and blow tests,
    /// share one class and take the channel number 1 or 2 as an extra argument. Any code not listed
    /// falls back to the plain EventReading, so unknown events are still wrapped rather than
    /// rejected.
    /// </summary>
    public class EventReadingFactory
    {
        public static EventReading GetEventReading(Byte[] d)
        {
            switch (d[0])
            {
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_LOW_BATTERY:
                    return new EventReadingLowBattery(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_CAL_1_START:
                    return new EventReadingCalibration(1, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_CAL_2_START:
                    return new EventReadingCalibration(2, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BUMP_1_FAIL:
                    return new EventReadingBump(1, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BUMP_2_FAIL:
                    return new EventReadingBump(2, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_LOG_CONFIGURED:
                    return new EventReadingLogConfig(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_ALARM_1_FAIL:
                    return new EventReadingAlarm(1, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_ALARM_2_FAIL:
                    return new EventReadingAlarm(2, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SWITCH_OFF:
                    return new EventReadingOff(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SWITCH_ON:
                    return new EventReadingOn(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BLE_ON:
                    return new EventReadingBLEOn(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BLE_OFF:
                    return new EventReadingBLEOff(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SENSOR_FAULT:
                    return new EventReadingSensorFault(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SESSION_START:
                    return new EventReadingSessionStart(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SESSION_FINISH:
                    return new EventReadingSessionFinish(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BUMP_TEST_START:
                    return new EventReadingBumpStart(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BUMP_TEST_STOP:
                    return new EventReadingBumpStop(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BLOW_1:
                    return new EventBlowTest(1, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_BLOW_2:
                    return new EventBlowTest(2, d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_CAL_START:
                    return new EventReadingCalStart(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_CAL_STOP:
                    return new EventReadingCalStop(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_FIRMWARE_UPGRADE:
                    return new EventUpgrade(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_WATCHDOG:
                    return new EventWatchdog(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SOFTDEVICE:
                    return new EventSoftDevice(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_HARDWARE:
                    return new EventHardware(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_RTC_SELECT:
                    return new EventRTC(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_CO2_HARD_RESET:
                    return new EventCO2Power(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SENSOR_PANIC:
                    return new EventPanic(d);
                case (Byte)COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_QMAX_UPDATE:
                    return new EventQMAX(d);
                default:
                    return new EventReading(d);
            }
        }

    }

    /// <summary>
    /// Reports a QMax update. Its detail is the unsigned 16-bit value at the start of
    /// AdditionalData, in the platform's byte order.
    /// </summary>
    public class EventQMAX : EventReading
    {
        public EventQMAX(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "QMax";
            }
        }
        public override string EventData(string sep)
        {
            return BitConverter.ToUInt16(AdditionalData, 0).ToString();
        }
    }

    /// <summary>
    /// This class and the other subclasses that override only EventAsString give the event a name
    /// and leave detail formatting to EventReading.
    /// </summary>
    public class EventCO2Power : EventReading
    {
        public EventCO2Power(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "CO2 power cycled";
            }
        }
    }

    public class EventUpgrade : EventReading
    {
        public EventUpgrade(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Upgrade";
            }
        }
    }


    public class EventWatchdog : EventReading
    {
        public EventWatchdog(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Watchdog";
            }
        }
    }

    public class EventSoftDevice : EventReading
    {
        public EventSoftDevice(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Internal Error";
            }
        }
        /// <summary>
        /// Byte 0 of AdditionalData is an id and bytes 1–2 hold a 16-bit code. For the bytes 04 02
        /// 01 on a little-endian machine, the id is 4 and the code is 0x0102 = 258, so
        /// EventData(",") returns "4,258".
        /// </summary>
        public override string EventData(string sep)
        {
            UInt16 i = BitConverter.ToUInt16(AdditionalData, 1);
            return AdditionalData[0].ToString() + sep + i.ToString();
        }
        /// <summary>
        /// Shows the same two fields as EventData, laid out on two labelled lines for display.
        /// </summary>
        public override string EventDataAsString
        {
            get
            {
                UInt16 i = BitConverter.ToUInt16(AdditionalData, 1);
                return "Id :" + AdditionalData[0].ToString() + Environment.NewLine + "Code: " + i.ToString();
            }
        }
    }

    public class EventHardware : EventReading
    {
        public EventHardware(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Hardware";
            }
        }
        /// <summary>
        /// The first byte selects the fault kind, 1 for battery and 3 for RTC, and the second byte
        /// is the fault's code. Any other kind is shown by its number, so kind 7 with code 2 reads
        /// "Fault: 7" then "Code: 2".
        /// </summary>
        public override string EventDataAsString
        {
            get
            {
                switch (AdditionalData[0])
                {
                    case 0x01:
                        return "Battery Fault" + Environment.NewLine +
                            "Code: " + AdditionalData[1].ToString();
                    case 0x03:
                        return "RTC Fault" + Environment.NewLine +
                            "Code: " + AdditionalData[1].ToString();
                    default:
                        return "Fault: " + AdditionalData[0].ToString() + Environment.NewLine +
                            "Code: " + AdditionalData[1].ToString();
                }
            }
        }
        /// <summary>
        /// Does the same as EventDataAsString but joins the kind and code with sep for one-line
        /// output.
        /// </summary>
        public override string EventData(string sep)
        {
            switch (AdditionalData[0])
            {
                case 0x01:
                    return "Battery Fault" + sep + AdditionalData[1].ToString();
                case 0x03:
                    return "RTC Fault" + sep + AdditionalData[1].ToString();
                default:
                    return "Fault: " + AdditionalData[0].ToString() + sep + AdditionalData[1].ToString();
            }
        }
    }

    public class EventRTC : EventReading
    {
        public EventRTC(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Clock Change";
            }
        }
        /// <summary>
        /// The first byte says how the clock changed. Codes above 2 return an empty string rather
        /// than a message.
        /// </summary>
        public override string EventData(string sep)
        {
            switch(AdditionalData[0])
            {
                case 0x00:
                    return "Clock set";
                case 0x01:
                    return "Clock reset";
                case 0x02:
                    return "Clock adjusted";
                default:
                    return "";
            }
        }
    }

    public class EventReadingCalStop : EventReading
    {
        public EventReadingCalStop(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Calib Stop";
            }
        }
        /// <summary>
        /// The first byte gives the reason calibration ended. Unknown codes are shown by number, so
        /// 5 gives "unknown reason 5".
        /// </summary>
        public override string EventData(string sep)
        {
            switch (AdditionalData[0])
            {
                case 0:
                    return "On Command";
                case 1:
                    return "Timeout";
                case 2:
                    return "BLE disconnect";
                default:
                    return "unknown reason " + AdditionalData[0].ToString();
            }
        }
    }

    public class EventReadingCalStart : EventReading
    {
        public EventReadingCalStart(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Calib Start";
            }
        }
    }

    public class EventReadingBumpStop : EventReading
    {
        public EventReadingBumpStop(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Bump Stop";
            }
        }
        /// <summary>
        /// Uses the same reason codes and texts as EventReadingCalStop.
        /// </summary>
        public override string EventData(string sep)
        {
            switch (AdditionalData[0])
            {
                case 0:
                    return "On Command";
                case 1:
                    return "Timeout";
                case 2:
                    return "BLE disconnect";
                default:
                    return "unknown reason " + AdditionalData[0].ToString();
            }
        }
    }


    /// <summary>
    /// Like EventReadingCalStart, this overrides only the event's name.
    /// </summary>
    public class EventReadingBumpStart : EventReading
    {
        public EventReadingBumpStart(Byte[] d) : base(d) { }
        public override string EventAsString
        {
            get
            {
                return "Bump Start";
            }
        }
    }
}
