/*
 * Requests the product ID, firmware version and hardware version (command 0x67) with an empty
 * request payload. A reply is accepted only when it carries exactly three bytes, one for each
 * value.
 */
using ComplianceDebug;
using ComplianceInterfaces;
using CommonComms;

namespace SST1.Comms
{
    public class Versions : CommsMessage
    {
        public Versions()
        {
            Command = 0x67;
        }


        public int ProductID { get; set; }
        public int FWVersion { get; set; }
        public int HWVersion { get; set; }

        /// <summary>
        /// True for hardware versions below 16, so 15 gives true and 16 gives false.
        /// </summary>
        public bool IsBigEndian => HWVersion < 16;

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Any other payload length returns false and keeps the previously stored versions.
                if (Length == 3)
                {
                    ProductID = Data[0];
                    FWVersion = Data[1];
                    HWVersion = Data[2];
                    return true;
                }
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            return DoGetBytes(route, null, no_pin);
        }
    }
}
