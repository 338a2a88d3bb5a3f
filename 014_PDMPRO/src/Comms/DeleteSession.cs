/*
 * Asks the device to delete one log session by number. It sends command 0x68 with Session as two
 * bytes in the platform's byte order, and AwaitReply is cleared in the constructor.
 */
using System;
using System.Text;
using ComplianceInterfaces;
using CommonComms;

namespace PDMPRO.Comms
{
    public class DeleteSession : SendableCommsMessage
    {
        public DeleteSession()
        {
            base.Command = 0x68;
            AwaitReply = false;
        }

        public UInt16 Session { get; set; }

        public override Byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Sending = true;
            Data = new Byte[2];
            Array.Copy(BitConverter.GetBytes(Session), 0, Data, 0, 2);
            return base.GetBytes(route, no_pin);
        }
    }
}
