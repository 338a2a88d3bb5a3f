/*
 * Reads the device's calibration and bump state as command 12, decoding the first four payload
 * bytes as a 32-bit value and logging it in hex.
 */
using System;
using ComplianceDebug; 

namespace CommonComms
{
    public class CalBumpState : CommsMessage
    {
        public CalBumpState()
        {
            this.Command = 12;
            this.Length = 4;
        }

        public uint State { get; set; }

        #region Response
        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                this.State = BitConverter.ToUInt32(this.Data, 0);
                Log.Debug("Tapped CalBumpState: " + this.State.ToString("X4"));
                return true;
            }
            return false;
        }
        #endregion
    }
}
