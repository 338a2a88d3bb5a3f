/*
 * Turns decoded event-log records into readable text, with one EventReading subclass for each kind
 * of event. Each subclass names its event through EventAsString. Those with a payload decode the
 * three AdditionalData bytes in one of two places: EventData, which joins fields with the caller's
 * separator, or EventDataAsString, which builds a single display line. Channel-based events read
 * the channel from the first payload byte at construction, then look up its label and value
 * formatting in the supplied sensor config list by channel index. The alarm event also picks a
 * DetailColumn from a fixed channel-by-alarm table.
 */
using System;
using System.Collections.Generic;
using CommonComms;

namespace SST4.DataLog
{
    public class EventQMAX : EventReading
    {
        public EventQMAX(byte[] d) : base(d) { }

        public override string EventAsString { get { return "QMax"; } }

        public override string EventData(string sep)
        {
            // Payload bytes 0 and 1 form an unsigned 16-bit number in the platform's byte order;
            // byte 2 is ignored and the number is returned as plain digits.
            ushort muv = BitConverter.ToUInt16(AdditionalData, 0);
            return muv.ToString();
        }
   }

    public class EventCO2Power : EventReading
    {
        public EventCO2Power(byte[] d) : base(d) { }

        public override string EventAsString { get { return "CO2 power cycled"; } }
    }

    public class EventUpgrade : EventReading
    {
        public EventUpgrade(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Upgrade"; } }
    }

    public class EventWatchdog : EventReading
    {
        public EventWatchdog(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Watchdog"; } }


     }

    public class EventHardware : EventReading
    {
        public EventHardware(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Hardware"; } }

        public override string EventDataAsString
        {
            get
            {
                byte fault = AdditionalData[0];
                // Puts a line break between the two payload bytes for display, whereas EventData
                // below puts the caller's separator there and drops the Code label.
                return ("Fault: " + AdditionalData[0].ToString() + Environment.NewLine
                    + "Code: " + AdditionalData[1].ToString());
            }
        }

        public override string EventData(string sep)
        {
            byte fault = AdditionalData[0];
            return ("Fault: " + AdditionalData[0].ToString() + sep
                + AdditionalData[1].ToString());
        }
}

    public class EventRTC : EventReading
    {
        int zone;
        int deviation;

        public EventRTC(byte[] d) : base(d) {
            // The cast to sbyte makes the zone signed, so payload byte 0 covers -128 to 127; -127
            // and 127 are treated as marker values by EventDataAsString below.
            zone = (sbyte)AdditionalData[0];
            // Bytes 1 and 2 hold a signed 16-bit deviation, which is shown with an "s" suffix for
            // seconds.
            deviation = BitConverter.ToInt16(AdditionalData, 1);
        }

        public override string EventAsString { get { return "Clock Change"; } }

        public override string EventDataAsString
        { get
            {
                // The markers -127 and 127 give fixed texts, zone 0 gives only the adjustment, and
                // any other zone gives both lines; e.g. zone 2 with deviation -5 gives the
                // timezone text, 2 and the hour abbreviation, then a line break and the adjustment
                // text with -5s.
                if (zone == -127)
                    return Language.ResX.AppResources.Installation;
                else if (zone == 127)
                    return Language.ResX.AppResources.LargeChange;
                else if (zone == 0)
                    return Language.ResX.AppResources.Adjustment + " " + deviation.ToString()+"s";
                else return Language.ResX.AppResources.Timezone + " "
                        + zone.ToString() + Language.ResX.AppResources.hrabbrevation + Environment.NewLine
                        + Language.ResX.AppResources.Adjustment + " " + deviation.ToString()+"s";
            } }

        public override string EventData(string sep)
            {
                byte fault = AdditionalData[0];
                return ("");
            }    

    }

    public class EventReadingCalStop : EventReading
    {
        public EventReadingCalStop(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Calib Stop"; } }

        public override string EventData(string sep)
        {
            // Maps the stop reason in payload byte 0; codes above 2 are shown with their number,
            // e.g. 7 gives "unknown reason 7".
            switch (AdditionalData[0])
            {
                case 0: return "On Command"; 
                case 1: return "Timeout";
                case 2: return "Failure";
                default: return "unknown reason " + AdditionalData[0].ToString();
            }
        }


    }

    public class EventReadingCalStart : EventReading
    {
        public EventReadingCalStart(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Calib Start"; } }


    }

    public class EventReadingBumpStop : EventReading
    {
        public EventReadingBumpStop(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Bump Stop"; } }

        /// <summary>
        /// Uses the same reason codes and texts as the calibration stop event.
        /// </summary>
        public override string EventData(string sep)
        {
            switch (AdditionalData[0])
            {
                case 0: return "On Command";
                case 1: return "Timeout";
                case 2: return "Failure";
                default: return "unknown reason " + AdditionalData[0].ToString();
            }
        }
    }

    public class EventReadingBumpStart : EventReading
    {
        public EventReadingBumpStart(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Bump Start"; } }
    }

    public class EventReadingLowBattery : EventReading
    {
        public EventReadingLowBattery(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Low Battery"; } }

        public override string EventData(string sep)
        {
            // The 16-bit value is divided by 1000 and shown with three decimals, e.g. 3712 becomes
            // 3.712V; the decimal mark follows the current culture.
            ushort muv = BitConverter.ToUInt16(AdditionalData, 0);
            return (muv / 1000.0).ToString("F3") + "V";
        }
    }

    /// <summary>
    /// Decodes the calibration result once at construction, so both text forms reuse the same label
    /// and formatted value.
    /// </summary>
    public class EventReadingCalibration : EventReading
    {
        int _channel;
        string _channel_label;
        bool _result;
        ushort _value;
        string _value_as_string;

        public EventReadingCalibration(byte[] d, List<SensorConfig> sensorConfigs)
            : base(d)
        {
            // Only the low two bits of payload byte 0 pick the channel, so the index is 0 to 3 and
            // sensorConfigs must hold an entry at that index or the lookup throws.
            _channel = AdditionalData[0] & 0x03;
            // Bit 7 of the same byte is the pass flag; e.g. 0x82 means channel 2 passed.
            _result = ((AdditionalData[0] & 0x80) == 0x80);
            _channel_label = sensorConfigs[((int)_channel)].Label;
            // Bytes 1 and 2 hold the raw reading, which the channel's config turns into display
            // text.
            _value = BitConverter.ToUInt16(AdditionalData, 1);
            _value_as_string = sensorConfigs[((int)_channel)].ValueToString(_value);
        }

        public override string EventAsString { get { return "Calibration"; } }

        public override string EventData(string sep)
        {
            return _channel_label + sep
                   + (_result ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail) + sep
                   + _value_as_string;
        }

        public override string EventDataAsString {
            get {
                return _channel_label + " "
                + (_result ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail) + " @ "
                + _value_as_string;
            }
        }
    }

    public class EventReadingBump : EventReading
    {
        int _channel;
        string _channel_label;
        bool _result;
        ushort _value;
        string _value_as_string;
        public EventReadingBump(byte[] d, List<SensorConfig> sensorConfigs)
            : base(d)
        {
            // Same layout as the calibration event: channel in bits 0 and 1, pass flag in bit 7,
            // reading in bytes 1 and 2.
            _channel = AdditionalData[0] & 0x03;
            _result = ((AdditionalData[0] & 0x80) == 0x80);
            _value = BitConverter.ToUInt16(AdditionalData, 1);
            _channel_label = sensorConfigs[((int)_channel)].Label;
            _value_as_string = sensorConfigs[((int)_channel)].ValueToString(_value);
        }

        public override string EventAsString { get { return "Bump"; } }

        public override string EventData(string sep)
        {
            return _channel_label + sep
                    + (_result ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail) + sep
                    + _value_as_string;
        }

        public override string EventDataAsString
        {
            get
            {
                return _channel_label + " "
                + (_result ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail) + " @ "
                + _value_as_string;
            }
        }
    }

    public class EventLogCleared : EventReading
    {
        public EventLogCleared(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Log Cleared"; } }

    }

    public class EventReadingLogConfig : EventReading
    {
        public EventReadingLogConfig(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Log Config changed"; } }
    }

    public class EventReadingAlarm : EventReading
    {
        int _channel;
        string _channel_label;
        bool _tripped;
        ushort _value;
        string _value_as_string;
        ushort _alarm;

        public EventReadingAlarm(byte[] d, List<SensorConfig> sensorConfigs)
            : base(d)
        {
            // Byte 0 packs three fields: bits 4 and 5 give the channel, bit 0 the tripped flag and
            // bits 1 to 3 the alarm type. For example 0x35 gives channel 3, tripped, alarm type 2,
            // which AlarmName shows as the TWA alarm and which selects column 9 from the table.
            _channel = (AdditionalData[0] & 0xF0) >> 4;
            // Masking after the shift drops bits 6 and 7, so the index stays within the four table
            // rows.
            _channel = _channel & 0x03;
            _tripped = ((AdditionalData[0] & 0x01) == 0x01);
            _alarm = (ushort)((AdditionalData[0] & 0x0E) >> 1);
            _value = BitConverter.ToUInt16(AdditionalData, 1);
            _channel_label = sensorConfigs[((int)_channel)].Label;
            // Uses the ValueToString overload with an out string and discards that extra result.
            _value_as_string = sensorConfigs[((int)_channel)].ValueToString(_value, out string _);

            // Alarm types 1 to 6 index the table at type minus one; type 0 or 7 leaves
            // DetailColumn at 0.
            if ((_alarm > 0) && (_alarm < 7))
            {
                DetailColumn = channel_to_column[_channel,_alarm-1];
            }
            else DetailColumn = 0;
        }

        /// <summary>
        /// Alarm type values outside 1 to 6 are shown as their number.
        /// </summary>
        string AlarmName { get { switch (_alarm) {
                    case 1: return Language.ResX.AppResources.STELAlarm;
                    case 2: return Language.ResX.AppResources.TWAAlarm;
                    case 3: return Language.ResX.AppResources.LowAlarm;
                    case 4: return Language.ResX.AppResources.HighAlarm;
                    case 5: return Language.ResX.AppResources.LowLowAlarm;
                    case 6: return Language.ResX.AppResources.HighHighAlarm;
                    default: return _alarm.ToString();
                } } }

        /// <summary>
        /// The formatted reading is the text that goes with the column chosen in DetailColumn.
        /// </summary>
        public override string ColumnDetailAsString { get { return _value_as_string; } }

        public override string EventAsString { get { return "Alarm"; } }
        
        public override string EventData(string sep)
        {
            return _channel_label + sep
                   + (_tripped ? "Tripped" : "Untripped") + sep
                   + AlarmName + sep
                   + _value_as_string;
        }

        public override string EventDataAsString
        {
            get
            {
                return _channel_label + " "
                    + AlarmName + (_tripped ? " tripped" : " cleared");
            }
        }
        /// <summary>
        /// Rows are channels 0 to 3 and columns are alarm types 1 to 6; channels 0 and 1 map every
        /// type to one column, while channels 2 and 3 give types 1 and 2 their own columns.
        /// </summary>
        static int[,] channel_to_column = { {1,1,1,1,1,1 },
                                            {2,2,2,2,2,2 },
                                            {6,7,3,3,3,3 },
                                            {8,9,4,4,4,4 } };
    }

    public class EventReadingOff : EventReading
    {
        public EventReadingOff(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Switch off"; } }

    }

    public class EventReadingOn : EventReading
    {
        public EventReadingOn(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Switch on"; } }

    }

    public class EventReadingNFCOn : EventReading
    {
        public EventReadingNFCOn(byte[] d) : base(d) { }

        public override string EventAsString { get { return "NFC Connect"; } }
    }

    public class EventReadingNFCOff : EventReading
    {
        public EventReadingNFCOff(byte[] d) : base(d) { }

        public override string EventAsString { get { return "NFC disconnect"; } }
    }

    public class EventReadingSensorFault : EventReading
    {
        int _channel;
        string _channel_label;
        ushort _fault;

        public EventReadingSensorFault(byte[] d, List<SensorConfig> sensorConfigs)
            : base(d)
        {
            // The channel comes from the low two bits of byte 0, and the fault number comes from
            // bytes 1 and 2 as an unsigned 16-bit value.
            _channel = AdditionalData[0] & 0x03;
            _channel_label = sensorConfigs[((int)_channel)].Label;
            _fault = BitConverter.ToUInt16(AdditionalData, 1);
        }

        public override string EventAsString { get { return "Sensor fault"; } }

        /// <summary>
        /// Only the display line is overridden, so EventData for this event stays the base class's
        /// empty string.
        /// </summary>
        public override string EventDataAsString {
            get {
                return _channel_label + " " + "Fault: " + _fault.ToString();
            }
        }
    }

    public class EventReadingSessionStart : EventReading
    {
        public EventReadingSessionStart(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Session Start"; } }

        public override string EventData(string sep)
        {
            return "";
        }

        public override string EventDataAsString
        {
            get { return ""; }
        }
    }

    public class EventReadingSessionFinish : EventReading
    {
        public EventReadingSessionFinish(byte[] d) : base(d) { }

        public override string EventAsString { get { return "Session Finish"; } }

        public override string EventData(string sep)
        {
            return "";
        }

        public override string EventDataAsString
        {
            get { return ""; }
        }
    }

}
