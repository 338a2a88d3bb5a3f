/*
 * A reset command with no payload or reply fields; sending and parsing are left entirely to the
 * base class.
 */
using CommonComms;
using ComplianceData;
using ComplianceInterfaces;

namespace USBComms.Comms
{
    public class Reset : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
        public Reset() : base()
        {
            Command = CommandNumber.RESET;
        }
    }
}
