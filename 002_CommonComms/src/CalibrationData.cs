/*
 * Carries one sensor's stored calibration record as command 4. When sending, the payload is a
 * fixed 34 bytes: sensor number, calibration type, 4-byte timestamp, channel type, calibration
 * point flags, three pairs of 4-byte ADC count and 2-byte value, three 2-byte temperatures, and a
 * 2-byte response factor. When not sending, it asks the device for a record with a 2-byte payload
 * holding only the sensor number and the type. ProcessResponse decodes the same 34-byte layout
 * back into the fields. Each direction logs the record.
 */
using System;
using ComplianceDebug;
using ComplianceInterfaces;

namespace CommonComms
{
    public class CalibrationData : SendableCommsMessage
    {
        public CalibrationData()
        {
            Command = 4;
            // 34 = 2 + 4 + 1 + 1 + 3 × 6 + 3 × 2 + 2, matching the packing order in GetBytes.
            Length = 34;
            ResetArrays();
        }
        /// <summary>
        /// Replaces the three arrays with new 3-entry arrays filled with all-ones values rather
        /// than zero, so slots that are never written stay distinguishable from a real zero
        /// reading.
        /// </summary>
        void ResetArrays()
        {
            ADC = new uint[3];
            Value = new ushort[3];
            Temperature = new ushort[3];
            for (int i = 0; i < 3; i++)
            {
                ADC[i] = uint.MaxValue;
                Value[i] = ushort.MaxValue;
                Temperature[i] = ushort.MaxValue;
            }
        }
        public byte SensorNumber { get; set; }
        public byte CalibrationType { get; set; }
        public uint TimeStamp { get; set; }
        public byte ChannelType { get; set; } // Required because sensor may have different pellistor or sensor_ref type
        public byte NumberCalPoints { get; set; } // bit 0: Factory Zero, bit 1 use Factory Span, bit 3 User Zero, bit 4 User span
        public uint[] ADC { get; set; } // count from ADC - enough to recreate calibration for resolution of 0.1%
        public ushort[] Value { get; set; }
        public ushort[] Temperature { get; set; } // room temperature degC * 10
        public ushort ResponseFactor { get; set; }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending)
            {
                if (!SendRaw)
                {
                    // Length is set back to 34 because the request branch below sets it to 2 on
                    // the same object.
                    Length = 34;
                    Data = new byte[Length];
                    int index = 2;
                    Data[0] = SensorNumber;
                    Data[1] = CalibrationType;
                    Array.Copy(BitConverter.GetBytes(TimeStamp), 0, Data, index, 4); index += 4;
                    Data[index] = ChannelType; index++;
                    Data[index] = NumberCalPoints; index++;
                    // Each ADC count is followed by its value, and only after all three pairs come
                    // the three temperatures. ProcessResponse reads the bytes back in exactly this
                    // order.
                    for (int i = 0; i < 3; i++)
                    {
                        Array.Copy(BitConverter.GetBytes(ADC[i]), 0, Data, index, 4); index += 4;
                        Array.Copy(BitConverter.GetBytes(Value[i]), 0, Data, index, 2); index += 2;
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        Array.Copy(BitConverter.GetBytes(Temperature[i]), 0, Data, index, 2); index += 2;
                    }
                    Array.Copy(BitConverter.GetBytes(ResponseFactor), 0, Data, index, 2);
                    Log.Debug("--> write cal data for sensor " + SensorNumber.ToString() + " NumberCalPoints: " + NumberCalPoints.ToString("X2") + " Time: " + TimeStamp.TimeStampToDateTime().ToString("dd MMM yyyy HH:mm:ss"));
                    for (int i = 0; i < 3; i++)
                    {
                        Log.Debug("Value: " + Value[i].ToString() + " ADC: " + ADC[i].ToString() + " Temperature " + Temperature[i].ToString());
                    }
                }
                return DoGetBytes(route, Data, no_pin);
            }
            else
            {
                // requesting request cal from device
                Length = 2;
                // The request carries only the sensor number and the calibration type, so the
                // device knows which record to return.
                Data = new byte[Length];
                Data[0] = SensorNumber;
                Data[1] = CalibrationType;
                return DoGetBytes(route, Data, no_pin);
            }
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Data is null when the reply length byte is 0, and replies shorter than the full
                // record are refused before any field is changed.
                if (Data == null || Data.Length < 34)
                    return false;
                // The arrays are reallocated, so references taken from an earlier response no
                // longer point at the current values.
                ResetArrays();
                int index = 2;
                SensorNumber = Data[0];
                CalibrationType = Data[1];
                TimeStamp = BitConverter.ToUInt32(Data, index); index += 4;
                ChannelType = Data[index++];
                NumberCalPoints = Data[index++];
                for (int i = 0; i < 3; i++)
                {
                    ADC[i] = BitConverter.ToUInt32(Data, index); index += 4;
                    Value[i] = BitConverter.ToUInt16(Data, index); index += 2;
                }
                for (int i = 0; i < 3; i++)
                {
                    Temperature[i] = BitConverter.ToUInt16(Data, index); index += 2;
                }
                ResponseFactor = BitConverter.ToUInt16(Data, index);
                Log.Debug("<-- Read cal data for sensor " + SensorNumber.ToString() + " ChannelType: " + ChannelType.ToString() + " NumberCalPoints: " + NumberCalPoints.ToString("X2") + " Time: " + TimeStamp.TimeStampToDateTime().ToString("dd MMM yyyy HH:mm:ss"));
                for (int i = 0; i < 3; i++)
                {
                    Log.Debug("Value: " + Value[i].ToString() + " ADC: " + ADC[i].ToString() + " Temperature " + Temperature[i].ToString());
                }
                return true;
            }
            return false;
        }
    }
}
