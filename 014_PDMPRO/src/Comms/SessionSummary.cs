/*
 * Requests and decodes the summary of one logged session with command 0x61. The summary gives the
 * session number, start and end times in seconds from a fixed epoch, the event count, the logging
 * interval, the temperature flag and the alarm settings of two channels. GetBytes sends only the
 * session number; ProcessResponse reads the fixed layout, calls DecodeAlarms for the alarm block
 * and rebuilds the two summary lines. The alarm getters read the decoded arrays, so they work only
 * after a successful ProcessResponse, and GetAlarm also needs SetSensorData for its channel.
 * Reading counts come from the start, end and interval, and a session still running is measured up
 * to the current time.
 */
using System;
using System.Xml.Serialization;
using CommonComms;
using ComplianceInterfaces;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Linq;
using Language.ResX;


namespace PDMPRO.Comms
{
    public class SessionSummary : CommsMessage, ILogSession, IAlarmConfig
    {
        /// <summary>
        /// The 138-byte buffer covers every offset that ProcessResponse and DecodeAlarms read, the
        /// highest being byte 136.
        /// </summary>
        public SessionSummary() :base()
        {
            Command = 0x61;
            SummaryLines = new List<string>();
            Data = new byte[138];
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // Building a request replaces the preallocated buffer with just the two-byte session
            // number.
            Data = new byte[2];

            Array.Copy(BitConverter.GetBytes((UInt16)Session), 0, Data, 0, 2);

            return base.GetBytes(route, no_pin);
        }

        bool _Selected;
        public event HandleLogSessionSelectionChanged SelectionChanged;

        [XmlIgnore]
        public bool Selected {
            get
            {
                return _Selected;
            }
            set
            {
                _Selected = value;
                // The event fires on every set, even when the value does not change.
                SelectionChanged?.Invoke(this);
            }
        }

        public bool Downloaded { get; set; }
        public bool EventsDownloaded { get; set; }

        ushort[,] _alarms;
        ushort[,] _alarmTypes;
        byte[] _alarm_resets;
        /// <summary>
        /// Each channel's block is 13 bytes: five 16-bit thresholds, a 16-bit word packing the five
        /// alarm types at three bits each, and a reset/ack byte. Called with 109, the two skipped
        /// bytes put channel 0 at 111-123 and channel 1 at 124-136.
        /// </summary>
        private void DecodeAlarms(int offset) 
        {
            _alarms = new ushort[2, 5];
            _alarmTypes = new ushort[2, 5];
            _alarm_resets = new byte[2];
            offset += 2;
            for (int chan = 0; chan < 2; chan++) {
                ushort ctyp = BitConverter.ToUInt16(Data, offset + 10);
                ushort reset = Data[offset + 12];
                for (int n = 0; n < 5; n++) {
                    _alarms[chan, n] = BitConverter.ToUInt16(Data, offset);
                    offset += 2;
                    // Types are taken from the low three bits first. A type word of 0x0011
                    // therefore gives alarm 0 type 1 (STEL), alarm 1 type 2 (TWA), and 0 for the
                    // rest.
                    _alarmTypes[chan, n] = (ushort)(ctyp & 0x07);
                    ctyp = (ushort)(ctyp >> 3);
                    _alarm_resets[chan] = (byte)reset;
                }
                // After the ten threshold bytes, this steps past the type word and reset byte,
                // which were already read at fixed positions.
                offset += 3;    // skip unused
            }
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {

                Int32 ptr = 0;

                Session = BitConverter.ToUInt16(Data, ptr);
                ptr += 2;
                StartDateSeconds = BitConverter.ToUInt32(Data, ptr);
                ptr += 4;
                EndDateSeconds = BitConverter.ToUInt32(Data, ptr);
                ptr += 4;
                CountEvents = BitConverter.ToUInt16(Data, ptr);
                ptr += 2;
                Interval = BitConverter.ToUInt16(Data, ptr);
                ptr += 2;
                // Bit 0 of byte 108 clear means a temperature channel is logged; a set bit means
                // there is none.
                HasTemperature = ((Data[108] & 0x01) == 0);

                // Bytes 14-107 are not decoded; the alarm block is found from the fixed position
                // 109.
                ptr = 109;
                DecodeAlarms(ptr);

                // The summary lines are rebuilt on each successful parse, so repeated calls don't
                // pile up entries.
                SummaryLines.Clear();
                SummaryLines.Add(AppResources.Session + " " + Session);
                SummaryLines.Add(StartDateAsString);
                return true;
            }
            return false;
        }

        public List<SensorInfo> SensorInfo { get; set; }

        public void SetSensorData(int channel, SensorConfig config)
        {
            if (SensorInfo == null)
            {
                SensorInfo = new List<SensorInfo>();
            }
            SensorInfo.Add(new SensorInfo { Channel = channel, Config = config });
        }

        public string GetAlarm(int channel, int alarm, out string units)
        {
            var ret = _alarms[channel, alarm];
            // Converts the raw threshold with the channel's registered SensorConfig. Raw values
            // that the sensor definition flags as errors come back as its error text with empty
            // units.
            var config = SensorInfo.FirstOrDefault(f => (f.Channel == channel)).Config;
            if (config.SensorDefinition.IsError(ret))
            {
                units = "";
                return config.SensorDefinition.ErrorValue(ret);
            }
            string retval = config.ValueToString(ret, out units);
            return retval;
        }

        public string GetAlarmResetMode(int channel)
        {
            // Bit 0 of the channel's reset byte set means the alarm latches; clear means it resets
            // itself.
            if ((_alarm_resets[channel] & 0x01) != 0x01)
            {
                return AppResources.Auto;
            }
            return AppResources.Latch;
        }

        public string GetAlarmType(int channel, int alarm)
        {
            // Type codes 1-6 map to alarm kinds; 0 and 7 show "--".
            switch (_alarmTypes[channel, alarm])
            {
                case 0x01:
                    return AppResources.STELAlarm;
                case 0x02:
                    return AppResources.TWAAlarm;
                case 0x03:
                    return AppResources.LowAlarm;
                case 0x04:
                    return AppResources.HighAlarm;
                case 0x05:
                    return AppResources.LowLowAlarm;
                case 0x06:
                    return AppResources.HighHighAlarm;
            }
            return "--";
        }

        /// <summary>
        /// Only channels 0 and 1 have alarm settings. A channel has alarms when any of its five
        /// thresholds differs from 0xFFFF, the unset marker.
        /// </summary>
        public bool HasChannelAlarm(int channel)
        {
            if (channel < 0)
            {
                return false;
            }
            if (channel > 1)
            {
                return false;
            }
            for (int n = 0; n < 5; n++)
            {
                if (_alarms[channel, n] != 0xffff) return true;
            }
            return false;
        }

        public string GetAlarmAckMode(int channel)
        {
            // Bit 7 of the reset byte set turns acknowledgement off.
            if ((_alarm_resets[channel] & 0x80) != 0x80)
            {
                return AppResources.On;
            }
            return AppResources.Off;
        }

        public bool IsAlarmSet(int channel, int alarm)
        {
            return _alarms[channel, alarm] != 0xffff;
        }
        public int CountEvents { get; set; }
        public List<string> SummaryLines { get; private set; }
        public int Session { get; set; }
        public UInt32 StartDateSeconds { get; set; }
        public UInt32 EndDateSeconds { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public System.DateTime StartDate
        {
            get
            {
                // StartDateSeconds counts whole seconds from this epoch; the setter's cast drops
                // any fraction of a second.
                DateTime time_base = new DateTime(2010, 1, 1, 0, 0, 0);
                DateTime ret = time_base.Add(new TimeSpan(StartDateSeconds * TimeSpan.TicksPerSecond));
                return ret;
            }
            set
            {
                TimeSpan diff = value - new DateTime(2010, 1, 1, 0, 0, 0);
                StartDateSeconds = (uint)diff.TotalSeconds;
            }
        }


        [XmlIgnore]
        public string StartDateAsString
        {
            get
            {
                if (StartDate == DateTime.MaxValue)
                {
                    return "Now";
                }
                // The month abbreviation follows the current culture.
                return StartDate.ToString("dd MMM yyyy HH:mm");
            }
        }

        public bool HasTemperature { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public System.DateTime EndTime
        {
            get
            {
                UInt32 iv = EndDateSeconds;
                // An end value of 0xFFFFFFFF marks a session that is still running. It is reported
                // as DateTime.MaxValue, which the reading counts below test for.
                if (iv == 0xffffffff)
                {
                    return DateTime.MaxValue;
                }
                DateTime time_base = new DateTime(2010, 1, 1, 0, 0, 0);
                DateTime ret = time_base.Add(new TimeSpan(iv * TimeSpan.TicksPerSecond));
                return ret;
            }
            set
            {
                TimeSpan diff = value - new DateTime(2010, 1, 1, 0, 0, 0);
                EndDateSeconds = (uint)diff.TotalSeconds;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public int NumberSavedReadings
        {
            get
            {
                // 63 four-byte rows and 42 six-byte rows both come to 252 bytes; those are the row
                // sizes SessionData uses without and with temperature.
                int lcm = 63;
                if (HasTemperature)
                {
                    lcm = 42;
                }
                if (EndTime == DateTime.MaxValue)
                {
                    // For a running session, the count covers start to now, inclusive, rounded
                    // down to a whole multiple. For example, 1000 seconds at a 10-second interval
                    // gives (1000+10)/10 = 101, then 101/63*63 = 63.
                    return ((int)(((DateTime.Now - StartDate).TotalSeconds + Interval) / Interval) / lcm * lcm);
                }
                // Adding one interval counts both ends, so a 3600-second session at 60 seconds
                // gives 61 readings.
                return (int)(((EndTime - StartDate).TotalSeconds + Interval) / Interval);
            }
        }

        public int Interval { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public uint NumberReadings
        {
            get
            {
                TimeSpan d;
                if (EndTime == DateTime.MaxValue)
                {
                    d = (DateTime.Now - StartDate);
                }
                else
                {
                    d = EndTime - StartDate;
                }
                // The same inclusive count as NumberSavedReadings, but a running session is not
                // rounded down.
                return (uint)((d.TotalSeconds + Interval) / Interval);
            }
        }
    }
}
