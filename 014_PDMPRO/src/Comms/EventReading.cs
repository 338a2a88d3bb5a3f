/*
 * Turns eight-byte event log records into display text. The base EventReading constructor splits
 * each record into an event code, a timestamp and three bytes of extra data. Each subclass then
 * decodes those three bytes for its kind of event. Callers get a short name from EventAsString, a
 * separator-joined form from EventData, and a readable form from EventDataAsString, which by
 * default is EventData joined with commas. The nested EventDataHelper holds the channel-name and
 * reading-value formatting shared by the bump, breath test and alarm decoders.
 */
using System;
using Language.ResX;

namespace PDMPRO.Comms
{
    public class EventReadingLowBattery : EventReading
    {
        public EventReadingLowBattery(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Low Battery";

        /// <summary>
        /// Bytes 0-1 of the extra data are the battery voltage in millivolts, read as an unsigned
        /// 16-bit value in host byte order, so 3600 prints as "3.600V". The separator is unused
        /// because there is a single field.
        /// </summary>
        public override string EventData(string sep)
        {
            return (BitConverter.ToUInt16(AdditionalData, 0) / 1000.0).ToString("F3") + "V";
        }
    }

    /// <summary>
    /// The channel passed in is used only by EventData; EventDataAsString labels the channel from
    /// extra byte 0 instead.
    /// </summary>
    public class EventReadingCalibration : EventReading
    {
        int _channel;

        public EventReadingCalibration(int channel, byte[] d) : base(d)
        {
            _channel = channel;
        }

        public override string EventAsString => "Calibration";
        public override string EventData(string sep)
        {
            // Joins the stored channel, extra byte 0 in decimal and flag byte 1 as two hex digits,
            // so channel 1 with bytes 1 and 5 and a "," separator gives "1,1,05".
            return _channel + sep + AdditionalData[0] + sep + AdditionalData[1].ToString("X2");
        }

        public override string EventDataAsString
        {
            get 
            { 
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Extra byte 0 gives the channel type, which sets both the label and the wording
                // of a zero-point calibration.
                sb.Append(EventReading.EventDataHelper.ChannelLabel((int)AdditionalData[0]) + ":");
                // Bit 0 of byte 1 marks a zero-point calibration, worded as fresh air for channel
                // type 0 and as zero air for any other type.
                if ((AdditionalData[1] & 1) == 1)
                {
                    sb.Append((AdditionalData[0] == 0) ? AppResources.FreshAir : AppResources.ZeroAir);
                }
                // Bit 2 marks a span calibration. The comma is added only when bit 0 was also set,
                // so flags 5 on channel type 1 give the CO₂ label, a colon, the zero-air text, a
                // comma and the span text.
                if ((AdditionalData[1] & 4) == 4)
                {
                    if ((AdditionalData[1] & 1) == 1)
                    {
                        sb.Append(",");
                    }
                    sb.Append(AppResources.Span1);
                }
                return sb.ToString();
            }
        }
    }

    public class EventBlowTest : EventReading
    {
        int _channel;

        public EventBlowTest(int channel, byte[] d) : base(d)
        {
            _channel = channel;
        }

        public override string EventAsString => "Breathe Test";
        public override string EventData(string sep)
        {
            // Raw form: the stored channel, the packed type/pass byte in decimal, and the 16-bit
            // value from bytes 1-2.
            return _channel + sep + AdditionalData[0] + sep + BitConverter.ToUInt16(AdditionalData, 1);
        }
        public override string EventDataAsString
        {
            get {
                // Byte 0 packs the channel type in its low seven bits and the pass flag in the top
                // bit, so 0x81 means channel type 1 (CO₂) passed and 0x01 means the same channel
                // failed.
                int channel_type = (AdditionalData[0] & 0x7f);
                bool pass = ((AdditionalData[0] & 0x80) == 0x80);
                // Bytes 1-2 hold the measured value, formatted for the channel type, so 0x81 with
                // value 400 reads "CO₂ passed" and then "Value: 4000ppm".
                var sval = EventReading.EventDataHelper.FormatValueAsString(channel_type, BitConverter.ToUInt16(AdditionalData, 1));
                return EventReading.EventDataHelper.ChannelLabel(channel_type) + ((pass) ? " passed" : " failed") + Environment.NewLine + "Value: " + sval;
            }
        }
    }

    /// <summary>
    /// Uses the same extra-data layout as EventBlowTest: byte 0 holds the channel type plus the
    /// pass bit, and bytes 1-2 hold the reading.
    /// </summary>
    public class EventReadingBump : EventReading
    {
        int _channel;
        public EventReadingBump(int channel, byte[] d) : base(d)
        {
            _channel = channel;
        }

        public override string EventAsString => "Bump";
        public override string EventData(string sep)
        {
            return _channel + sep + AdditionalData[0] + sep + BitConverter.ToUInt16(AdditionalData, 1);
        }

        public override string EventDataAsString
        {
            get
            {
                int channel_type = (AdditionalData[0] & 0x7f);
                bool pass = ((AdditionalData[0] & 0x80) == 0x80);
                var sval = EventReading.EventDataHelper.FormatValueAsString(channel_type, BitConverter.ToUInt16(AdditionalData, 1));
                return EventReading.EventDataHelper.ChannelLabel(channel_type) + ((pass) ? " passed" : " failed") + Environment.NewLine + "Value: " + sval;
            }
        }
    }

    /// <summary>
    /// Has no decoded data, so its data text comes from the base EventData and is empty; the
    /// switch, BLE and log-config events behave the same way.
    /// </summary>
    public class EventReadingLogConfig : EventReading
    {
        public EventReadingLogConfig(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Log Config changed";
    }

    /// <summary>
    /// Decodes a change in a channel alarm. Extra byte 0 packs three fields: bit 0 set means the
    /// alarm cleared, bits 1-3 pick the alarm, and bits 4-7 give the channel type. Bytes 1-2 hold
    /// the reading at that moment.
    /// </summary>
    public class EventReadingAlarm : EventReading
    {
        int _channel;

        public EventReadingAlarm(int channel, byte[] d) : base(d)
        {
            _channel = channel;
        }

        string AlarmName
        {
            get
            {
                // For byte 0 = 0x13, (0x13 >> 1) & 7 is 1, which names alarm "2". Codes 0-4 are
                // the five numbered alarms, 5 and 6 are the over-range and negative alarms, and 7
                // falls through to its own number.
                int alarm_type = (AdditionalData[0] >> 1) & 0x7;
                switch (alarm_type)
                {
                    case 0:
                        return "1";
                    case 1:
                        return "2";
                    case 2:
                        return "3";
                    case 3:
                        return "4";
                    case 4:
                        return "5";
                    case 5:
                        return "OVR";
                    case 6:
                        return "NEG";
                    default:
                        alarm_type = (AdditionalData[0] >> 1) & 0x7;
                        return alarm_type.ToString();
                }
            }
        }

        public override string EventAsString => "Alarm";
        public override string EventData(string sep)
        {
            // The channel type used to format the value comes from the top nibble of byte 0, not
            // from the stored channel, so 0x13 formats the reading as CO₂.
            var sval = EventReading.EventDataHelper.FormatValueAsString(AdditionalData[0] >> 4, BitConverter.ToUInt16(AdditionalData, 1));
            // Fields are the stored channel, Tripped or Untripped from bit 0, the alarm name and
            // the formatted value.
            return _channel + sep + (((AdditionalData[0] & 1) == 1) ? "Untripped" : "Tripped") + sep + AlarmName + sep + sval.ToString();
        }

        public override string EventDataAsString
        {
            get
            {
                var channel = (AdditionalData[0] >> 4);
                var sval = EventReading.EventDataHelper.FormatValueAsString(channel, BitConverter.ToUInt16(AdditionalData, 1));
                // Byte 0 = 0x13 with value 500 gives "CO₂ Alarm 2 cleared" and then " Value:
                // 5000ppm".
                return EventReading.EventDataHelper.ChannelLabel(channel) + " Alarm " + AlarmName + (((AdditionalData[0] & 1) == 1) ? " cleared" : " tripped") + Environment.NewLine + " Value: " + sval;
            }
        }
    }

    public class EventReadingOff : EventReading
    {
        public EventReadingOff(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Switch off";
    }

    public class EventReadingOn : EventReading
    {
        public EventReadingOn(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Switch on";
    }

    public class EventReadingBLEOn : EventReading
    {
        public EventReadingBLEOn(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "BLE Connect";
    }

    public class EventReadingBLEOff : EventReading
    {
        public EventReadingBLEOff(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "BLE disconnect";
    }

    public class EventReadingSensorFault : EventReading
    {
        public EventReadingSensorFault(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Sensor fault";
        public override string EventDataAsString
        {
            get
            {
                // Byte 0 is the channel type and byte 1 the fault code, shown in decimal.
                // EventData is not overridden, so the comma-joined form is empty.
                return EventReading.EventDataHelper.ChannelLabel(AdditionalData[0]) + " Fault: " + AdditionalData[1];
            }
        }
    }

    public class EventPanic : EventReading
    {
        public EventPanic(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Panic Alarm";

        /// <summary>
        /// Bytes 0-1 hold the panic state as a 16-bit number.
        /// </summary>
        public override string EventData(string sep)
        {
            return BitConverter.ToUInt16(AdditionalData, 0).ToString();
        }

        public override string EventDataAsString
        {
            get
            {
                // Only the value 1 reads as activated; any other value reads as cleared.
                if (BitConverter.ToUInt16(AdditionalData, 0) == 1)
                {
                    return "Activated";
                }
                return "Cleared";
            }
        }
    }

    public class EventReadingSessionStart : EventReading
    {
        public EventReadingSessionStart(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Session Start";

        public override string EventData(string sep)
        {
            // Bytes 0-1 hold the session number; byte 2 is not read.
            return BitConverter.ToUInt16(AdditionalData, 0).ToString();
        }

        public override string EventDataAsString
        {
            get
            {
                return "Session " + BitConverter.ToUInt16(AdditionalData, 0);
            }
        }
    }

    /// <summary>
    /// Shows the session number through the base EventDataAsString, which calls this EventData with
    /// a comma.
    /// </summary>
    public class EventReadingSessionFinish : EventReading
    {
        public EventReadingSessionFinish(byte[] d) : base(d)
        {

        }

        public override string EventAsString => "Session Finish";

        public override string EventData(string sep)
        {
            return BitConverter.ToUInt16(AdditionalData, 0).ToString();
        }
    }

    public class EventReading
    {
        public byte Event { get; set; }
        public DateTime TimeStamp { get; set; }
        public byte[] AdditionalData { get; set; }

        /// <summary>
        /// Subclasses override this with a name; the base falls back to the numeric event code.
        /// </summary>
        public virtual string EventAsString { get { return Event.ToString(); } }
        public virtual string EventDataAsString { get { return EventData(","); } }

        byte[] _rawData;

        /// <summary>
        /// Starts with zeroed buffers, so AdditionalData can be indexed before any record has been
        /// parsed.
        /// </summary>
        public EventReading()
        {
            _rawData = new byte[8];
            AdditionalData = new byte[3];
        }

        /// <summary>
        /// Expects at least eight bytes: byte 0 is the event code, bytes 1-4 an unsigned count of
        /// seconds, and bytes 5-7 the extra data. A shorter array throws from BitConverter or
        /// Array.Copy. Bytes past the eighth are kept in the raw copy but not decoded.
        /// </summary>
        public EventReading(byte[] d)
        {
            _rawData = new byte[d.Length];
            Array.Copy(d, _rawData, d.Length);
            Event = d[0];
            uint ticks = BitConverter.ToUInt32(d, 1);
            DateTime time = new DateTime(2010, 1, 1, 0, 0, 0);
            // The seconds count is scaled by 10,000,000 ticks per second and added to the fixed
            // epoch, so 86400 lands exactly one day after it.
            TimeStamp = time.Add(new TimeSpan((Int64)ticks * 10000000));
            AdditionalData = new byte[3];
            Array.Copy(d, 5, AdditionalData, 0, 3);
        }
        
        /// <summary>
        /// Returns the empty string unless overridden; the separator lets subclasses join several
        /// fields.
        /// </summary>
        public virtual string EventData(string sep)
        {
            return "";
        }

        public class EventDataHelper
        {
            /// <summary>
            /// Channel type 0 is oxygen and 1 is carbon dioxide; any other type is shown as its
            /// number.
            /// </summary>
            public static string ChannelLabel(int ch_type)
            {
                switch (ch_type)
                {
                    case 0:
                        return "O₂";
                    case 1:
                        return "CO₂";
                    default:
                        return ch_type.ToString();
                }
            }

            /// <summary>
            /// Values with the top bit set are status codes, not readings. The channel type picks
            /// both the status table and the scaling.
            /// </summary>
            public static string FormatValueAsString(int channel, UInt16 v)
            {
                switch (channel)
                {
                    case 0:
                        // O₂ status values are matched as a whole, so 0x8005 is "Fault" but any
                        // unlisted value with the top bit set is "Invalid".
                        if ((v & 0x8000) != 0)
                        {
                            // Ox channel
                            switch (v)
                            {
                                case 0x8005:
                                    return "Fault";
                                case 0x8006:
                                    return "Not fitted";
                                case 0x800A:
                                    return "OVR";
                                case 0x800B:
                                    return "NEG";
                                default:
                                    return "Invalid";
                            }
                        }
                        // Readings are hundredths of a percent by volume, so 2090 prints as
                        // "20.90%Vol".
                        return (v / 100.0).ToString("F2") + "%Vol";
                    case 1:               // CO2 channel
                        // Unlike O₂, CO₂ status matching looks only at the low byte, so 0x8105 is
                        // also "Fault".
                        if ((v & 0x8000) != 0)
                        {
                            // Fault
                            switch (v & 0xff)
                            {
                                case 0x01:      // Warming up
                                    return "Warming up";
                                case 0x02:      // Zero shift
                                    return "Zero shift";
                                case 0x03:          // Temp shift
                                    return "Temp. shift";
                                case 0x05:          // Fault
                                    return "Fault";
                                case 0x06:          // Not fitted
                                    return "Not fitted";
                                case 0x0a:          // OVR
                                    return "OVR";
                                case 0x0b:          // NEG
                                    return "NEG";
                                default:
                                    return "Invalid";
                            }
                        }

                        // Above 990 the value is thousandths of a percent, so 5000 gives "5.000%".
                        // At or below 990 each unit is 10 ppm, so 400 gives "4000ppm". The two
                        // ranges meet near 9900 ppm.
                        if (v > 990)
                        {
                            // Percent
                            return (v / 1000.0).ToString("F3") + "%";
                        }
                        // PPM
                        return (v * 10.0).ToString("F0") + "ppm";
                    default:
                        // Other channel types print the raw number.
                        return v.ToString();
                }

            }

        }
    }
}
