/*
 * Requests one slice of a logged session's readings with command 0x63 and decodes the reply into
 * 16-bit readings per channel. GetBytes packs the session number, start offset and length into the
 * request. ProcessResponse splits the reply into rows of two or three channels depending on
 * HasTemperature, so that flag must be set before the reply is processed. GetValue turns a stored
 * reading into a number or text: channel 2 is always temperature, while the other channels use the
 * SensorConfig registered through SetSensorData. Timestamps come from the SessionSummary assigned
 * to Session.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using CommonComms;
using ComplianceInterfaces;

namespace PDMPRO.Comms
{
    public class SessionData : CommsMessage, ILogReadingProvider
    {
        public SessionData()
        {
            Command = 0x63;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // The request payload is seven bytes: session number (2), download offset (4) and
            // length (1). The length is cut to its low byte, so 300 is sent as 44.
            Data = new byte[7];

            Array.Copy(BitConverter.GetBytes((UInt16)SessionNumber), 0, Data, 0, 2);
            Array.Copy(BitConverter.GetBytes(DownloadOffset), 0, Data, 2, 4);
            Data[6] = (byte)DownloadLength;

            return base.GetBytes(route, no_pin);
        }

        public int SessionNumber { get; set; }
        public UInt32 DownloadOffset { get; set; }
        public int DownloadLength { get; set; }

        public bool HasTemperature { get; set; }

        public int NumberReadings { get; set; }

        public int NumberChannels
        {
            get
            {
                if (HasTemperature)
                {
                    return 3;
                }
                return 2;
            }
        }
        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // A reply shorter than its six-byte header holds no readings.
                if (Data.Length < 6)
                {
                    NumberReadings = 0;
                    return true;
                }
                if (HasTemperature)
                {
                    // Rows take two bytes per channel: six bytes with temperature and four
                    // without. A 46-byte reply without temperature therefore holds (46-6)/4 = 10
                    // readings, and the integer division drops any trailing partial row.
                    NumberReadings = (Data.Length - 6) / 6;
                    return true;
                }
                NumberReadings = (Data.Length - 6) / 4;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws for an offset at or past NumberReadings, or for a channel number above the last
        /// channel present.
        /// </summary>
        public ushort GetReading(int channel, int offset)
        {
            if (offset >= NumberReadings)
            {
                throw new Exception("Invalid offset");
            }
            if (HasTemperature)
            {
                if (channel > 2)
                {
                    throw new Exception("Invalid channel");
                }
                // Readings are stored row by row after the header. With temperature, offset 2 and
                // channel 1 read bytes 6 + 2*(2*3+1) = 20 and 21.
                return BitConverter.ToUInt16(Data, 6 + (2 * (offset * 3 + channel)));
            }
            if (channel > 1)
            {
                throw new Exception("Invalid channel");
            }
            return BitConverter.ToUInt16(Data, 6 + (2 * (offset * 2 + channel)));
        }


        public List<SensorInfo> SensorInfo { get; set; }

        public SessionSummary Session { get; set; }

        /// <summary>
        /// Appends without checking for an existing entry. Lookups use the first entry for a
        /// channel, so registering a channel twice leaves the first config in effect.
        /// </summary>
        public void SetSensorData(int channel, SensorConfig config)
        {
            if (SensorInfo == null)
            {
                SensorInfo = new List<SensorInfo>();
            }
            SensorInfo.Add(new SensorInfo { Channel = channel, Config = config });
        }

        public DateTime GetTimeStamp(int offset)
        {
            // DownloadOffset acts as a reading index here. With DownloadOffset 100, offset 5 and a
            // 10-second interval, the reading lies 1050 seconds after the session start. Session
            // must be set first.
            uint loc_secs = (UInt32)((offset + DownloadOffset) * Session.Interval);
            DateTime time = Session.StartDate.Add(new TimeSpan((Int64)loc_secs * TimeSpan.TicksPerSecond));
            return time;
        }

        public bool GetValue(int channel, int offset, out double value, out string units)
        {
            var ret = GetReading(channel, offset);
            if (channel == 2)
            {
                // Special case, temperature always in degrees C
                units = "°C";
                // Temperature is a signed 16-bit count of tenths of a degree, so raw 0xFFF6 is -10
                // and gives -1.0.
                value = (Int16)ret / 10.0;
                return true;
            }
            // SetSensorData must have been called for this channel; with no matching entry, the
            // Config access throws.
            var config = SensorInfo.FirstOrDefault(f => (f.Channel == channel)).Config;
            value = config.ValueToDouble(ret, out units);
            return true;
        }

        public bool GetValue(int channel, int offset, out string value, out string units)
        {
            var ret = GetReading(channel, offset);
            if (channel == 2)
            {
                // Special case, temperature always in degrees C
                units = "°C";
                value = ((Int16)ret / 10.0).ToString("F1");
                return true;
            }
            var config = SensorInfo.FirstOrDefault(f => (f.Channel == channel)).Config;
            // Error codes are checked before conversion, so they come back as the sensor's error
            // text with empty units rather than as a scaled number.
            if (config.SensorDefinition.IsError(ret))
            {
                units = "";
                value = config.SensorDefinition.ErrorValue(ret);
                return true;
            }
            value = config.ValueToString(ret, out units);
            return true;
        }
    }

    public class SensorInfo
    {
        public int Channel { get; set; }
        public SensorConfig Config { get; set; }
    }
}
