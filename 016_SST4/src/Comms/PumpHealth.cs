/*
 * Reads the pump's flow and current from a four-byte reply, each sent as an unsigned 16-bit count
 * of tenths.
 */
using System;
using Language.ResX;
using CommonComms;
using ComplianceInterfaces;

namespace SST4.Comms
{
    public class PumpHealth : CommsMessage
    {
        public PumpHealth() : base()
        {
            Command = 0x30;
            Length = 4;
        }

        public double PumpFlow
        {
            get;
            set;
        }
        public double PumpCurrent
        {
            get;
            set;
        }

        public override bool ProcessResponse()
        {
            // Both words need four bytes; shorter replies are rejected and leave the old values.
            if (base.ProcessResponse() && (Length > 3))
            {
                // Host byte order via BitConverter; a raw word of 125 gives 12.5.
                PumpFlow = BitConverter.ToUInt16(Data, 0) / 10.0;
                PumpCurrent = BitConverter.ToUInt16(Data, 2) / 10.0;
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // The request carries no payload; only the command code goes out.
            return DoGetBytes(route, null, no_pin);
        }

    }
}
