/*
 * Builds and decodes the calibration control message, command 45. When Sending is set, GetBytes
 * packs a 6-byte header (channel bitmaps, factory and bump flags, zero and test times) followed by
 * 6 bytes per sensor. When Sending is clear, the base class sends the command with no payload.
 * ProcessResponse decodes the device's reply: a 9-byte header followed by a zero value and a span
 * value for each sensor. IsFailed and IsFinished both read Sequence, which only ProcessResponse
 * sets.
 */
using System;
using ComplianceDebug;
using ComplianceInterfaces;
using System.Xml.Serialization;

namespace CommonComms
{
    public class CalControl2 : SendableCommsMessage
    {
        public CalControl2()
        {
            Command = 45;
            // The per-sensor arrays are fixed at 8 entries, and GetBytes reads indexes up to
            // NumberOfSensors, so NumberOfSensors above 8 makes packing throw
            // IndexOutOfRangeException.
            ZeroConcentrations = new ushort[8];
            SpanConcentrations = new ushort[8];
            ZeroCalValues = new ushort[8];
            SpanCalValues = new ushort[8];
            ResponseFactor = new ushort[8];
        }
        public byte FreshAirChannels { get; set; }     // Bitmap of channel types to zero
        public byte ZeroChannels { get; set; }         // Bitmap of channels to zero
        public byte SpanChannels { get; set; }         // Bitmap of channels to span

        public byte ZeroResultMap { get; set; } // used to relay back to app which sensors zeroing used by Watchgas
        public byte SpanResultMap { get; set; } // used to relay back to app which sensors span cal used by Watchgas

        public int Sequence { get; set; }
        public int Counter { get; set; }      // nsecs in cal

        public short Temperature { get; set; }

        public int NumberOfSensors { get; set; }

        public ushort[] ZeroConcentrations { get; set; }  // zero concentration in PPM for each sensor
        public ushort[] SpanConcentrations { get; set; } // PPM for each sensor, ignored if not used

        public ushort[] ResponseFactor { get; set; }

        public ushort[] ZeroCalValues { get; set; }
        public ushort[] SpanCalValues { get; set; }

        public byte TestTime { get; set; }  // seconds
        public byte ZeroTime { get; set; }

        public object GasBottle { get; set; }
        public bool IsFactory { get; set; }
        public bool IsBump { get; set; }

        /// <summary>
        /// True only for Sequence 7 or 8, so every failed state also counts as finished in
        /// IsFinished.
        /// </summary>
        public bool IsFailed
        {
            get
            {
                return (Sequence >= 7) && (Sequence <= 8);
            }
        }

        /// <summary>
        /// Sequence values 0, 6, 7 and 8 all end the calibration. A Sequence of 6 is finished
        /// without being failed.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                return (Sequence == 0) || (Sequence == 6) || (Sequence == 7) || (Sequence == 8);
            }
        }

        /// <summary>
        /// Create a calibration cancel or save cal ending message
        /// </summary>
        /// <param name="number_of_sensors"></param>
        /// <param name="bump"></param>
        /// <param name="factory"></param>
        /// <returns></returns>
        public static CalControl2 CalEndMessage(int number_of_sensors, bool bump, bool factory)
        {
            // All channel bitmaps are zero and the per-sensor arrays keep the zeros set by the
            // constructor, so the payload only asks to end the calibration. For example, 4 sensors
            // give a Length of 6 + 24 = 30 bytes, and all bytes after the header are zero.
            CalControl2 msg = new CalControl2
            {
                FreshAirChannels = 0,
                SpanChannels = 0,
                ZeroChannels = 0,
                NumberOfSensors = number_of_sensors,
                IsBump = bump,
                IsFactory = factory,
                Sending = true
            };
            return msg;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending)
            {
                // With SendRaw set, no fields are packed and whatever Data already holds is framed
                // as it is.
                if (!SendRaw)
                {
                    // Example: 3 sensors give 6 + 18 = 24 payload bytes, with per-sensor triples
                    // starting at offsets 6, 12 and 18.
                    Length = 6 +  // 6 byte's
                        6 * NumberOfSensors; // 6 bytes for calibration concentration for each sensor
                    Data = new byte[Length];
                    int index = 6;
                    Data[0] = FreshAirChannels;
                    Data[1] = ZeroChannels;
                    Data[2] = SpanChannels;
                    // Bit 0 marks a factory calibration and bit 1 marks a bump, so IsFactory and
                    // IsBump both set gives 3.
                    Data[3] = (byte)((IsFactory ? 1 : 0) |
                                     (IsBump ? 2 : 0));
                    Data[4] = ZeroTime;
                    Data[5] = TestTime;
                    for (int i = 0; i < NumberOfSensors; i++)
                    {
                        // Each value takes 2 bytes in BitConverter's host byte order, in the fixed
                        // order zero, span, response factor.
                        Array.Copy(BitConverter.GetBytes(ZeroConcentrations[i]), 0, Data, index, 2);
                        index += 2;
                        Array.Copy(BitConverter.GetBytes(SpanConcentrations[i]), 0, Data, index, 2);
                        index += 2;
                        Array.Copy(BitConverter.GetBytes(ResponseFactor[i]), 0, Data, index, 2);
                        index += 2;
                    }
                }
                return DoGetBytes(route, Data, no_pin);
            }
            else
            {
                // Not sending: the base class frames the command with an empty payload, which
                // serves as a request for the device's state.
                return base.GetBytes(route, no_pin);
            }
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // The result arrays are cleared before the length check, so a rejected short reply
                // leaves them all zero.
                ZeroCalValues = new ushort[8];
                SpanCalValues = new ushort[8];
                // At least 12 bytes are needed: the 9-byte header plus room for a partial sensor
                // entry. Replies between 9 and 12 bytes are refused even though the header alone
                // would fit.
                if (Length < 12)
                    return false;
                // Example: Length 25 gives (25 - 9) / 4 = 4 sensors, and Length 12 gives 0. The
                // count is capped at 8, the array size, so longer replies have their extra bytes
                // ignored.
                NumberOfSensors = Math.Min((Length - 9) / 4, ZeroCalValues.Length); // found this was limiting testing with larger messages
                FreshAirChannels = Data[0];
                ZeroChannels = Data[1];
                SpanChannels = Data[2];
                ZeroResultMap = Data[3];
                SpanResultMap = Data[4];
                Sequence = Data[5];
                // Counter comes from a single byte, so it ranges from 0 to 255 even though the
                // property is an int.
                Counter = Data[6];
                // Temperature is a signed 16-bit value in bytes 7 and 8, so sub-zero readings
                // survive decoding.
                Temperature = BitConverter.ToInt16(Data, 7);
                int index = 9;
                for (int i = 0; i < NumberOfSensors; i++)
                {
                    ZeroCalValues[i] = BitConverter.ToUInt16(Data, index);
                    index += 2;
                    SpanCalValues[i] = BitConverter.ToUInt16(Data, index);
                    index += 2;
                }
                return true;
            }
            return false;
        }
    }
}
