/*
 * Sends a factory-reset request (command 128) carrying UnitID as a text field of TextLength bytes,
 * and reads back a one-byte success flag.
 */
using System.Text;

namespace CommonComms
{
    using ComplianceInterfaces;
    public class FactoryReset : SendableCommsMessage, MessageDataIsText
    {
        public FactoryReset()
        {
            Command = 128;
            TextLength = 32;
        }

        public int TextLength { get; set; }
        public string UnitID { get; set; }
        public bool Success { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Success is set only when the payload has at least one byte, and only a value of
                // exactly 1 counts as success.
                if (Length > 0)
                {
                    Success = Data[0] == 1;
                }
                return true;
            }
            return false;
        }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending)
            {
                if (!SendRaw)
                {
                    // Length is set to TextLength before the text is encoded. With SendRaw, both
                    // steps are skipped and the existing Data is sent.
                    Length = TextLength;
                    Data = StringExtensions.GetBytes(UnitID, TextLength);
                }
                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }
    }
}
