/*
 * Sends the 0x6B finish-upgrade command with no payload and records in Result whether the first
 * response byte reported success.
 */
using ComplianceInterfaces;
using CommonComms;

namespace SST1.Comms
{
    public class FinishUpgrade : SendableCommsMessage
    {
        public FinishUpgrade()
        {
            Command = (byte)0x6B;
            Length = 0;
        }

        public bool Result { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Any nonzero byte counts as success. Upgrader uses this to choose the complete or
                // failed outcome.
                Result = (Data[0] != 0);
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Data = null;

            return base.GetBytes(route, no_pin);
        }

    }
}
