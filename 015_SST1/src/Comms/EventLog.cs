/*
 * Builds the 0x52 request that asks the device for event-log records selected by Index, and
 * decodes the response into SST1EventLog entries. GetLogEntry reads one fixed 12-byte record
 * straight from the response Data, so it only makes sense after a response has been received.
 * SST1EventLog.Process then turns one decoded record into display rows. Calibration and bump
 * records each become a single row. Alarm records become the alarm row plus one clear row for each
 * alarm bit that is set.
 */
using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using CommonComms;
using CommonDevice;
using System.Buffers.Binary;

namespace SST1.Comms
{
    public class EventLog : CommsMessage
    {
        public EventLog()
        {
            Command = 0x52;
            Length = 1;
        }

        public int Index { get; set; }

        public override byte[] GetBytes(CommsChannel route,bool no_pin=false)
        {
            // A fresh one-byte payload on each call carries Index as its only byte, so values
            // above 255 keep only their low byte: 260 goes out as 4.
            Data = new byte[1];

            Length = 1; // will get enlarged by getbytes
            Data[0] = (byte)Index;

            return base.GetBytes(route,no_pin);
        }

        public override bool ProcessResponse()
        {
            return base.ProcessResponse();
        }


        /// <summary>
        /// offset is a record number, not a byte position. Record 2 starts at byte 24: timestamp in
        /// bytes 24-27, duration 28-31, sensor value 32-33, alarm status 34 and option 35. A record
        /// running past the end of Data makes BitConverter throw instead of returning null.
        /// </summary>
        public SST1EventLog GetLogEntry(int offset, bool isBigEndian)
        {
            SST1EventLog log = new SST1EventLog();
            offset *= 12; // 12 bytes per entry

            // BitConverter reads in the host's byte order, so reversing decodes big-endian records
            // on a little-endian host. The else branch takes the bytes in host order.
            if (isBigEndian)
            {
                log.TimeStamp = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt32(Data, offset));
                // A timestamp of zero or all ones marks a slot with no record, which is reported
                // as null before any other field is read.
                if (log.TimeStamp == 0 || log.TimeStamp == UInt32.MaxValue)
                    return null;
                log.Duration = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt32(Data, offset + 4));
                log.SensorValue = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt16(Data, offset + 8));
            }
            else
            {
                log.TimeStamp = BitConverter.ToUInt32(Data, offset);
                if (log.TimeStamp == 0 || log.TimeStamp == UInt32.MaxValue)
                    return null;
                log.Duration = BitConverter.ToUInt32(Data, offset + 4);
                log.SensorValue = BitConverter.ToUInt16(Data, offset + 8);
            }
            // Single-byte fields need no byte-order handling.
            log.AlarmStatus = Data[offset + 10];
            log.Option = Data[offset + 11];
            return log;
        }

    }


    /// <summary>
    /// One decoded log record, plus the Event and Detail text that Process fills in for display.
    /// </summary>
    public class SST1EventLog
    {
        /// <summary>
        /// Indexed by bit position in AlarmStatus. Bits 0 and 5 read "none", bit 1 is STEL, bit 2
        /// TWA, bit 3 low, bit 4 high, bit 6 over-range and bit 7 under-range.
        /// </summary>
        private static string[] _alarm_type_strings = {
            "none",
            Language.ResX.AppResources.STELAlarm,
            Language.ResX.AppResources.TWAAlarm,
            Language.ResX.AppResources.LowAlarm,
            Language.ResX.AppResources.HighAlarm,
            "none",
            Language.ResX.AppResources.Overrange,
            Language.ResX.AppResources.Underrange
        };

        public uint TimeStamp { get; set; }
        public uint Duration { get; set; }

        public UInt16 SensorValue { get; set; }
        public int AlarmStatus { get; set; }
        public int Option { get; set; }

        public string Event { get; set; }
        public string Detail { get; set; }

        /// <summary>
        /// Returns this entry first, followed by one clear-alarm entry per set alarm bit. Event and
        /// Detail are written in place on this object.
        /// </summary>
        public List<SST1EventLog> Process(SensorConfig sensorConfig)
        {
            List<SST1EventLog> logs = new List<SST1EventLog>();
            logs.Add(this);

            string units;
            string value;
            // 0xFF00 marks a record with no reading. It leaves value empty, so alarm rows show
            // just the alarm name.
            if (SensorValue == 0xFF00)
                value = "";
            else
                value = sensorConfig.ValueToString(SensorValue, out units) + " " + units;

            var logTime = TimeStamp.TimeStampToDateTime();


            // Option bit 0x01 makes a bump row and takes precedence over 0x02 calibration. In both
            // cases 0x04 appends fail and 0x08 appends pass, so Option 0x09 gives a bump row
            // reading "value,Pass".
            if ((Option & 0x01) == 0x01)
            {
                Event = Language.ResX.AppResources.Bump;
                Detail = value;
                if ((Option & 0x04) == 0x04)
                    Detail += "," + Language.ResX.AppResources.Fail;
                if ((Option & 0x08) == 0x08)
                    Detail += "," + Language.ResX.AppResources.Pass;
            }
            else if ((Option & 0x02) == 0x02)
            {
                Event = Language.ResX.AppResources.CAL;
                Detail = value;

                if ((Option & 0x04) == 0x04)
                    Detail += "," + Language.ResX.AppResources.Fail;
                if ((Option & 0x08) == 0x08)
                    Detail += "," + Language.ResX.AppResources.Pass;
            }
            else
            {
                // j is always 1 << i, walking bits 0 to 7. Each set bit overwrites Event and
                // Detail on this entry. With AlarmStatus 0x12 (bits 1 and 4), this row ends up
                // showing the high alarm, and two clear rows are added: STEL, then high.
                for(int i=0,j=1;i<8;i++,j<<=1)
                {
                    if ((AlarmStatus & j) == j)
                    {
                        Event = Language.ResX.AppResources.SetAlarm;
                        if (i < _alarm_type_strings.Length)
                            Detail = _alarm_type_strings[i] +(string.IsNullOrEmpty(value)?"":","+ value);
                        else
                            Detail = Language.ResX.AppResources.AlarmU + (i + 1).ToString() + "," + value;

                        // also need a corresponding clear
                        SST1EventLog clear = new SST1EventLog();
                        // The clear time is the record's start time plus its duration. The clear
                        // row carries no reading, alarm status or option.
                        clear.TimeStamp = TimeStamp + Duration;
                        clear.Event = Language.ResX.AppResources.ClearAlarm;
                        if (i < _alarm_type_strings.Length)
                            clear.Detail = _alarm_type_strings[i]??"";
                        else
                            clear.Detail = Language.ResX.AppResources.AlarmU + (i + 1).ToString();

                        logs.Add(clear);

                    }
                }
            }

            return logs;

        }

    }
}
