/*
 * Exchanges an alarm-test state and mode with the device as command 44, using a two-byte payload:
 * an on/off byte followed by the mode byte.
 */
using System;
using System.Text;
using ComplianceInterfaces;

namespace CommonComms
{
    public class AlarmTest : SendableCommsMessage
    {
        public AlarmTest()
        {
            this.Command = 44;
            this.Length = 2;
        }

        public bool State { get; set; }

        public byte Mode { get; set; }

        #region ResponseMessage
        public override bool ProcessResponse()
        {
            // A reply shorter than two bytes is rejected. State is true only when the first byte
            // is exactly 1, and any other value reads as false.
            if (base.ProcessResponse() && this.Length > 1)
            {
                this.State = (this.Data[0] == 1);
                this.Mode = this.Data[1]; ;
                return true;
            }
            return false;
        }
        #endregion

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (this.Sending && !this.SendRaw)
            {
                this.Data = new Byte[2];

                this.Data[0] = (byte)(this.State ? 1 : 0);
                this.Data[1] = this.Mode;

                return this.DoGetBytes(route, this.Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }
    }
}
