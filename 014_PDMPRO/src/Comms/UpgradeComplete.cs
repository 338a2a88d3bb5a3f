/*
 * Sends command 82 and, on a valid reply, keeps the first data byte as the result code.
 */
using CommonComms;

namespace PDMPRO.Comms
{
    public class UpgradeComplete : CommsMessage
    {
        public UpgradeComplete()
        {
            Command = 82;
        }

        public byte Result { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Result = Data[0];
                return true;
            }
            return false;
        }
    }
}
