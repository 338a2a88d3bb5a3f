/*
 * Builds a data log from generated values and saves it under a fixed name and the header's serial
 * number. Generate fills a LogHeader and a LogData and hands both to ComplianceData.DataLog.
 * LogData computes each reading on request from channel and offset, LogHeader supplies header
 * fields and channel labels, and AlarmData reports no alarm on any channel.
 */
using ComplianceData;
using ComplianceInterfaces;
using System;

namespace ComplianceLib.ViewModels.DataLogs
{
    public class TestDataGenerator
    {
        public static void Generate()
        {

            var header = new LogHeader()
            {
                DeviceName = "SST4-Mini",
                NumberChannels = 4,
                SerialNumber = "1234567890",
                StartDate = DateTime.Now,
                Interval = 1D
            };

            var dataLog = new ComplianceData.DataLog();

            // Initialize log
            dataLog.AddHeader(header);

            // Add readings
            var readings = new LogData()
            {
                NumberChannels = 4,
                NumberReadings = 43000
            };

            dataLog.AppendData(readings);

            // Save the data log
            dataLog.Save("SST4-02", header.SerialNumber);

        }

    }

    /// <summary>
    /// Holds no readings; NumberReadings and NumberChannels only declare the extent, and each value
    /// is computed when GetValue is called.
    /// </summary>
    public class LogData : ILogReadingProvider
    {
        public LogData()
        {
            rand = new Random();
        }

        Random rand;
        #region ILogReadingProvider
        public int NumberReadings
        {
            get;
            set;
        }

        public int NumberChannels
        {
            get;
            set;
        }

        public DateTime GetTimeStamp(int offset)
        {
            // Readings are spaced five seconds from a fixed base time; for example, offset 12
            // gives 60 seconds after the base.
            return new DateTime(2022, 1, 1).AddSeconds(offset * 5);
        }
        public bool GetValue(int channel, int offset, out double value, out string units)
        {
            // Values fall in [channel, channel + 1), so channel 3 gives 3.0 up to just under 4.0.
            // Offset is ignored, and each call draws a new random value.
            value = channel + rand.NextDouble();
            units = "ppm";
            return true;
        }
        public bool GetValue(int channel, int offset, out string value, out string units)
        {
            double val;
            // Reuses the numeric overload and rounds to one decimal; for example, 3.46 becomes
            // "3.5".
            GetValue(channel, offset, out val, out units);
            value = val.ToString("F1");
            return true;
        }

        #endregion
    }

    public class LogHeader : ILogHeaderProvider
    {

        public LogHeader()
        {
            this.Alarms = new AlarmData();
        }

        #region ILogHeaderProvider

        public string UserID { get { return ""; } }


        public int NumberChannels
        {
            get;
            set;
        }

        public DateTime StartDate
        {
            get;
            set;
        }

        public double Interval
        {
            get;
            set;
        }

        public string DeviceName
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public IAlarmConfig Alarms {
            get; set;
        }
        public bool GetChannelHeader(int channel, out string label, out string units)
        {
            // Labels come from the channel number, so channel 2 gives "Ch 2", and every channel
            // uses ppm.
            label = "Ch " + channel.ToString();
            units = "ppm";
            return true;
        }

        #endregion
    }
    public class AlarmData : IAlarmConfig
    {
        public string GetAlarm(int channel, int alarm, out string units)
        {
            units = "ppm";
            return "";
        }

        public string GetAlarmAckMode(int channel)
        {
            return "Latch";
        }

        public string GetAlarmResetMode(int channel)
        {
            return "On";
        }

        public string GetAlarmType(int channel, int alarm)
        {
            return "low";
        }

        /// <summary>
        /// No channel has an alarm, and the other getters return fixed values whatever the channel
        /// or alarm index.
        /// </summary>
        public bool HasChannelAlarm(int channel)
        {
            return false;
        }

        public bool IsAlarmSet(int channel, int alarm)
        {
            return false;
        }
    }

}
