/*
 * Sets the pump speed and reads back the pump current and speed. When sending, the payload is one
 * speed byte; the reply carries a 16-bit current and an optional speed byte.
 */
using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using System;
using System.Buffers.Binary;
using System.Text;

namespace USBComms.Comms
{
    public  class PumpSpeed : CommonComms.SendableCommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
        public PumpSpeed() : base()
        {
            Command = CommandNumber.PUMP_SPEED;
        }
        public UInt16 Speed { get; set; }
        public UInt16 Current { get; set; }


        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // A one-byte reply is rejected. An empty reply is accepted but leaves Current and
                // Speed unchanged.
                if (Length == 1)
                    return false;
                if (Length > 0)
                {
                    if (Communicator.Instance.IsBigEndian)
                        Current = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt16(Data, 0));
                    else
                        Current = BitConverter.ToUInt16(Data, 0);
                    // Speed is updated only when the reply has a third byte, and it comes from
                    // that single byte.
                    if (Length > 2)
                        Speed = Data[2];
                    Log.Debug("Read PumpSpeed Current: " + Current);
                }
                return true;
            }
             return false;
        }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[1];
                // Only the low byte of Speed is sent. For example, 300 is sent as 44.
                Data[0] = (byte)Speed;
            }
            return base.GetBytes(route, no_pin);
        }
    }
}
