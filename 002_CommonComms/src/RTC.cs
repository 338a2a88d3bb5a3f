/*
 * Reads and sets a device clock as command 8, using a 4-byte payload that holds a uint timestamp,
 * exposed as DateTime.
 */
using System;
using ComplianceDebug;
using ComplianceInterfaces;

namespace CommonComms
{
    public class RTC : SendableCommsMessage
    {
        public RTC()
        {
            Command = 8;
            Length = 4;
        }
        public uint Time { get; set; }
        /// <summary>
        /// Converts both ways through extension methods; Time is the value actually sent and
        /// received.
        /// </summary>
        public DateTime DateTime
        {
            get{ return Time.TimeStampToDateTime(); }
            set{ Time = value.ToTimeStamp();}
        }

        public override bool ProcessResponse()
        {
            // Length>3 ensures four bytes are present before the uint is read from offset 0 in
            // host byte order.
            if (base.ProcessResponse() && Length>3)
            {
                Time = BitConverter.ToUInt32(Data, 0);
                Log.Debug("Tapped RTC: " + DateTime.ToString("dd MMM yyyy HH:mm:ss"));
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(ComplianceInterfaces.CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // Allocates Length bytes, which the constructor sets to 4 for the single
                // timestamp.
                Data = new byte[Length];
                Array.Copy(BitConverter.GetBytes(Time), 0, Data, 0, 4);
                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        public override string ResponseAsString
        {
            get{ return base.ResponseAsString + Environment.NewLine + "RTC: " + DateTime.ToString("dd MMM yyyy HH:mm:ss"); }
        }
    }
}
