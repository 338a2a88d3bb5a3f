/*
 * Sends the 0x6E reset command carrying a one-byte mode. ResetModel sets Mode to 2 or 3, matching
 * ResetMessageType. A new message defaults to mode 1 and to sending.
 */
using ComplianceInterfaces;
using CommonComms;

namespace SST1.Comms
{
    /// <summary>
    /// The reset page's modes; the number is sent as the ResetCompliance mode.
    /// </summary>
    public enum ResetMessageType
    {
        Fault = 2,
        Unlock = 3
    }

    public class ResetCompliance : SendableCommsMessage
    {
        public ResetCompliance()
        {
            Command = (byte)0x6E;
            Length = 0;
            Mode = 1;
            Sending = true;
        }

        public int Mode { get; set; }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // Only an outgoing message that is not sent raw gets the mode byte. Otherwise the base
            // class builds the bytes.
            if (Sending && !SendRaw)
            {
                byte[] data = new byte[1];
                data[0] = (byte)Mode;

                return DoGetBytes(route, data, no_pin);
            }
            else
                return base.GetBytes(route, no_pin);

        }
    }
}
