/*
 * Plain serializable data classes that make up a log: the header with its interval, start,
 * identity, channels and alarm groups, and the points with their per-channel values. Each has a
 * parameterless constructor, and the list-holding classes create their lists so they can be added
 * to at once.
 */
using System;
using System.Collections.Generic;

namespace ComplianceData
{
    public class DatalogHeader
    {
        /// <summary>
        /// DataLog.EndTime treats this as a number of seconds between points.
        /// </summary>
        public double Interval { get; set; }

        public DateTime StartDate { get; set; }

        public List<DatalogChannelHeader> Channels { get; set; }

        public List<DatalogAlarms> Alarms { get; set; }

        public string UserID { get; set; }
        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public DatalogHeader()
        {
            // UserID starts as an empty string rather than null; Model and SerialNumber start
            // null.
            UserID = "";
            Channels = new List<DatalogChannelHeader>();
            Alarms = new List<DatalogAlarms>();
        }
    }

    public class DatalogChannelHeader
    {
        /// <summary>
        /// Provider channel index, used by DataLog to match alarm groups to channel labels.
        /// </summary>
        public int Channel { get; set; }
        public string Label { get; set; }
        public string Units { get; set; }

        public DatalogChannelHeader()
        {
        }
    }


    public class DatalogAlarms
    {
        public int Channel { get; set; }
        public string AckMode { get; set; }
        public string ResetMode { get; set; }

        /// <summary>
        /// Holds the set alarm slots for one channel; DataLog adds a group only when this list is
        /// not empty.
        /// </summary>
        public List<DatalogAlarmValue> Alarm { get; set; }

        public DatalogAlarms()
        {
            Alarm = new List<DatalogAlarmValue>();
        }
    }
    public class DatalogAlarmValue
    {
        public string AlarmType { get; set; }
        public string Value { get; set; }
        public string Units { get; set; }
        public DatalogAlarmValue()
        {
        }
    }

    public class DatalogPoint
    {
        /// <summary>
        /// Position of the point across all appended batches since the last AddHeader.
        /// </summary>
        public int Offset { get; set; }

        public List<DatalogValue> Values { get; set; }

        public DateTime TimeStamp { get; set; }

        public DatalogPoint()
        {
            Values = new List<DatalogValue>();
        }
    }

    public class DatalogValue
    {
        public int Channel { get; set; }
        public string Value { get; set; }
        public string Units { get; set; }

        public DatalogValue()
        {
        }
    }

}
