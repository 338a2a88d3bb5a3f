using System.Text;
using ComplianceInterfaces;
using CommonComms;

namespace PDMPRO.Comms
{
    /// <summary>
    /// Command to clear the event log.
    /// To keep a bit of forward compatibility we send a message of length one containing the value 0x03
    /// </summary>
    public class ClearEventLog : SendableCommsMessage
    {
        public ClearEventLog()
        {
            Command = 0x3D;
            Length = 1;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // With SendRaw set, whatever Data already holds is sent unchanged.
            if (SendRaw == false)
            {
                Data = new byte[1];
                Data[0] = 0x03;
            }
            return base.GetBytes(route, no_pin);
        }
    }
}
