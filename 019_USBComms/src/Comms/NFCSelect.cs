/*
 * Selects an NFC coil option. When sending, Option goes out as a single byte; the reply's first
 * byte is read back into Option.
 */
using CommonComms;
using ComplianceData;
using ComplianceInterfaces;

namespace USBComms.Comms
{
    public class NFCSelect : CommonComms.SendableCommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
        public NFCSelect() : base()
        {
            Command = CommandNumber.NFC_SELECT;
        }
        public NFCCoilOptions Option { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse() && Length > 0)
            {
                // The byte is cast to the enum without a range check. An undefined value is kept
                // as a plain numeric enum value.
                Option = (NFCCoilOptions)Data[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// The enum is cast to one byte, so only its low eight bits are sent. When not sending,
        /// Data is left as it was rather than cleared.
        /// </summary>
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[1];
                Data[0] = (byte)Option;
            }
            return base.GetBytes(route, no_pin);
        }
    }
}
