/*
 * Fetches a block of stored readings for one session, starting at a reading offset, and decodes
 * values from the reply in place. Each reading is a fixed 22-byte record: a seconds timestamp, a
 * temperature word, four sensor words, then STEL and TWA minimum and maximum words. Values are
 * read straight from Data, so they hold only until the next reply replaces it. Converting sensor
 * channels to units uses the sensor configurations of the SST4SessionData set in Session.
 */
using System;
using System.Linq;
using System.Text;
using Language.ResX;
using CommonComms;
using ComplianceInterfaces;

namespace SST4.Comms
{
    public class SST4SessionLogs : SendableCommsMessage, ILogReadingProvider
    {
        public SST4SessionLogs() : base()
        {
            Command = 0x64;
            Length = 0;
        }


        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // NumberReadings is updated only when at least one reading arrives; otherwise it
                // keeps its earlier value. Leftover bytes are ignored.
                if (Length >= 22)
                {
                    NumberReadings = Length / 22;
                }
                return true;

            }
            return false;
        }

     

        public UInt16 SessionNumber
        {
            get;
            set;
        }

        public UInt16 Offset
        {
            get;
            set;
        }
        public bool HasTemperature
        {
            get;
            set;
        }

        public int NumberReadings
        {
            get;
            set;
        }
        public SST4SessionData Session { get; set; }


        /// <summary>
        /// Channels 0 to 3 are sensors, 4 is temperature, 5 and 6 are STEL minimum and maximum, 7
        /// and 8 are TWA minimum and maximum.
        /// </summary>
        public int NumberChannels => 9;

        /// <summary>
        /// offset is a record index, not a byte position; the timestamp is seconds since midnight 1
        /// January 2010, as in the session data.
        /// </summary>
        public DateTime GetTimeStamp(int offset)
        {
            UInt32 seconds = BitConverter.ToUInt32(Data, offset * 22);
            DateTime orig = new DateTime(2010, 1, 1, 0, 0, 0);
            return orig.Add(new TimeSpan(((long)seconds) * 10000000));
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {

            if (Sending && !SendRaw)
            {
                Data = new byte[4];
                Length = 4;
                // Payload is the session number and then the starting reading offset, each a
                // 16-bit word in host byte order.
                Array.Copy(BitConverter.GetBytes(SessionNumber), 0, Data, 0, 2);
                Array.Copy(BitConverter.GetBytes(Offset), 0, Data, 2, 2);
                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }


        public UInt16 GetReading(int channel, int offset)
        {
            // Indexes at or beyond the readings in the current reply throw instead of reading past
            // the records.
            if (offset >= NumberReadings)
            {
                throw new Exception("Invalid offset");
            }
            if (channel < 4)// sensors
            {
                // Sensor words start at byte 6 of each record; channel 2 in record 3 is read at 6
                // + 4 + 66 = 76.
                return BitConverter.ToUInt16(Data, 6 + 2 * channel + offset * 22);
            }
            if (channel == 4)// temperature
            {
                return BitConverter.ToUInt16(Data, 4 + offset * 22);
            }
            if (channel == 5)//stel min
            {
                // The minimum and maximum words interleave: STEL min at 14, TWA min at 16, STEL
                // max at 18, TWA max at 20.
                return BitConverter.ToUInt16(Data, 14 + offset * 22);
            }
            if (channel == 6)//stel max
            {
                return BitConverter.ToUInt16(Data, 18 + offset * 22);
            }
            if (channel == 7)//twa min
            {
                return BitConverter.ToUInt16(Data, 16 + offset * 22);
            }
            if (channel == 8)//twa max
            {
                return BitConverter.ToUInt16(Data, 20 + offset * 22);
            }
            // Channels past 8 read as 0.
            return 0;
        }
        public bool GetValue(int channel, int offset, out double value, out string units)
        {
            UInt16 val = GetReading(channel, offset);
            if (channel == 4)
            {
                units = "°C";
                // Temperature is a signed count of tenths of a degree, so 0xFFF6 reads as -10 and
                // gives -1.0 °C.
                value = ((Int16)val) / 10.0;
            }
            else if (channel > 8)
            {
                value = val;
                units = "";
            }
            else
            {
                // STEL and TWA channels take their scaling from sensors 2 and 3, as the session's
                // alarm lookups do.
                if ((channel == 5) || (channel == 6))
                {
                    channel = 2;
                }
                if ((channel == 7) || (channel == 8))
                {
                    channel = 3;
                }
                SensorConfig c = Session.SensorConfig.FirstOrDefault(f => (f.SensorNumber == channel));
                value = c.ValueToDouble(val, out units);
            }
            return true;
        }
        public bool GetValue(int channel, int offset, out string value, out string units)
        {
            UInt16 val = GetReading(channel, offset);
            if (channel == 4)
            {
                units = "°C";
                value = (((Int16)val) / 10.0).ToString("F1");
            }
            else
            {
                if ((channel == 5) || (channel == 6))
                {
                    channel = 2;
                }
                if ((channel == 7) || (channel == 8))
                {
                    channel = 3;
                }
                SensorConfig c = Session.SensorConfig.FirstOrDefault(f => (f.SensorNumber == channel));
                // Error codes defined by the sensor are shown as its error text, with no units,
                // instead of a converted value.
                if (c.SensorDefinition.IsError(val))
                {
                    units = "";
                    value = c.SensorDefinition.ErrorValue(val);
                }
                else
                {
                    value = c.ValueToString(val, out units);
                }
            }
            return true;
        }

    }

}
