/*
 * Reads one battery register from the device. GetBytes sends command 0x3A with the register number
 * as its only data byte. ProcessResponse, once the base check passes, reads the echoed register
 * and its 16-bit value back.
 */
using System;
using System.Text;
using ComplianceInterfaces;
using CommonComms;

namespace PDMPRO.Comms
{
    public class BatteryRegister : CommsMessage
    {
        public BatteryRegister()
        {
            base.Command = 0x3A;
        }
        public Byte Register { get; set; }
        public UInt16 Value { get; set; }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Data = new Byte[1];
            Data[0] = Register;
            return base.GetBytes(route, no_pin);
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Register = Data[0];
                // Value is taken from reply bytes 1 and 2 in the platform's byte order, so the
                // reply must be at least three bytes long.
                Value = BitConverter.ToUInt16(Data, 1);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
