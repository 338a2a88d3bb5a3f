/*
 * Holds one decoded 8-byte event-log record and the default texts for it, which the event
 * subclasses override. The record constructor keeps a copy of the raw bytes and splits them into
 * the event code, a timestamp and three payload bytes.
 */
using System;

namespace SST4.DataLog
{
    public class EventReading
    {
        public byte Event { get; set; }
        
        public virtual string EventAsString {
            get
            {
                return Event.ToString();
            }
        }
        
        public DateTime TimeStamp { get; set; }
        
        public byte[] AdditionalData { get; set; }

        public int DetailColumn { get; set; }

        /// <summary>
        /// Defaults to EventData joined with commas, so a subclass that overrides only EventData
        /// still gets a display line.
        /// </summary>
        public virtual string EventDataAsString
        {
            get 
            {
                return (EventData(","));
             }
        }

        public virtual string ColumnDetailAsString
        {
            get
            {
                return ("");
            }
        }


        public virtual string EventData(string sep)
        {
            return ("");
        }

        
        byte[] _rawData;


        public EventReading()
        {
            _rawData = new byte[8];
            AdditionalData = new byte[3];
            DetailColumn = 0;
        }

        public EventReading(byte[] d)
        {
            // d must hold at least 8 bytes, because bytes 5 to 7 are copied into AdditionalData.
            _rawData = new byte[d.Length];
            Array.Copy(d, _rawData, d.Length);
            Event = d[0];
            // Bytes 1 to 4 count seconds from the epoch set on the next line; one second is
            // 10,000,000 ticks, so a count of 86400 lands one day later.
            UInt32 tx = BitConverter.ToUInt32(d, 1);
            DateTime t = new DateTime(2010, 1, 1, 0, 0, 0);
            TimeStamp = t.Add(new TimeSpan((long)tx * 10000000));
            AdditionalData = new byte[3];
            Array.Copy(d, 5, AdditionalData, 0, 3);
            DetailColumn = 0;
        }


    }
}
