/*
 * Asks the connected device for its stored session range with command 0x60. On a valid reply it
 * reads the first and last session numbers as unsigned 16-bit values from data bytes 0-1 and 2-3.
 */
using System;
using CommonComms;

namespace PDMPRO.Comms
{
    public class SessionCount : CommsMessage
    {
        public SessionCount()
        {
            Command = 0x60;
        }

        public int First { get; set; }
        public int Last { get; set; }


        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                First = BitConverter.ToUInt16(Data, 0);
                Last = BitConverter.ToUInt16(Data, 2);
                ComplianceDebug.Log.Debug("Got session count " + First + " to " + Last);
                return true;
            }
            return false;
        }
    }
}
