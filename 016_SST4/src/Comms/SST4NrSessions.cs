/*
 * Requests and decodes the number of sessions stored on the device, sent as one unsigned 16-bit
 * word.
 */
using System;
using Language.ResX;
using CommonComms;
using ComplianceInterfaces;

namespace SST4.Comms
{
    public class SST4NrSessions : CommsMessage
    {
        public SST4NrSessions() : base()
        {
            Command = 0x60;
            Length = 0;
        }

        public int NumberOfSessions
        {
            get;
            set;
        }
        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // A reply with fewer than two bytes fails and keeps the earlier count.
                if (Length >= 2)
                {
                    NumberOfSessions = BitConverter.ToUInt16(Data, 0);
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
