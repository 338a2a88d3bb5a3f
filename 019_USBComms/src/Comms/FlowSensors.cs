/*
 * Decodes the flow sensor reply: a signed 24-bit vacuum reading in bytes 0–2 followed by a 16-bit
 * flow reading in bytes 3–4. Byte order follows Communicator.Instance.IsBigEndian. The
 * temperature, differential and fresh air fields are set to zero on every successful parse,
 * because this reply carries no data for them.
 */
using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using System;
using System.Buffers.Binary;

namespace USBComms.Comms
{
	public class FlowSensors : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
	{
		public FlowSensors():base()
		{
			Command = CommandNumber.FLOWSENSORS;
		}

        public int VACPressureSensor { get; set; }
        /// <summary>
        /// Converts the raw vacuum count to kPa by dividing by 64000 and rounding to one decimal
        /// place. For example, 128000 gives 2.0 and −32000 gives −0.5.
        /// </summary>
        public double VACPressureSensorKPA  { get { return Math.Round((double)VACPressureSensor / 64000,1); } }
        public UInt16 FlowPressureSensor { get; set; }
        public UInt16 DiffPressureSensor { get; set; }
        public UInt16 FreshAirPressureSensor { get; set; }
        public UInt16 Temperature { get; set; }

        public override bool ProcessResponse()
        {
            // At least 5 bytes are read: the 24-bit vacuum, then the 16-bit flow.
            if (base.ProcessResponse() && Length > 4)
            {
                // In big-endian order byte 0 is the most significant. Bytes 0x01, 0x02, 0x03
                // assemble to 0x010203, which is 66051.
                if (Communicator.Instance.IsBigEndian)
                {
                    uint new_vac = Data[0];
                    new_vac <<= 8;
                    new_vac += Data[1];
                    new_vac <<= 8;
                    new_vac += Data[2];
                    // When bit 23 is set, 0xFFFFFF is subtracted to make the value negative. For
                    // example, 0xFFFFFE becomes −1 and 0x800000 becomes −8388607.
                    if ((new_vac & 0x800000) != 0x00)
                        VACPressureSensor = (int)new_vac - 0xFFFFFF;
                    else
                        VACPressureSensor = (int)new_vac;
                    // BitConverter reads bytes 3–4 in host order, and ReverseEndianness swaps them
                    // for a big-endian device.
                    FlowPressureSensor = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt16(Data, 3));
                    Temperature = 0;
                    DiffPressureSensor = 0;
                    FreshAirPressureSensor = 0;
                }
                else
                {
                    // In little-endian order the same three bytes are assembled with byte 2 as the
                    // most significant and byte 0 as the least.
                    uint new_vac = Data[2];
                    new_vac <<= 8;
                    new_vac += Data[1];
                    new_vac <<= 8;
                    new_vac += Data[0];
                    if ((new_vac & 0x800000) != 0x00)
                        VACPressureSensor = (int)new_vac - 0xFFFFFF;
                    else
                        VACPressureSensor = (int)new_vac;
                    FlowPressureSensor = BitConverter.ToUInt16(Data, 3);
                    Temperature = 0;
                    DiffPressureSensor = 0;
                    FreshAirPressureSensor =0;
                }
                Log.Debug("Read FlowSensors VAC: " + VACPressureSensor);

                return true;
            }
             return false;
        }
    }
}
