/*
 * Requests the device's lock, fault and warning state bytes with the 0x47 command and exposes
 * single bits of the first two as flags. The flags are recomputed from the stored bytes on every
 * read, so they mean nothing until ProcessResponse has run on a received response.
 */
using CommonComms;
using CommonDevice;
using ComplianceDebug;
using ComplianceInterfaces;

namespace SST1.Comms
{
    public class LockFaultState : CommsMessage
    {
        public LockFaultState()
        {
            Command = 0x47;
            Length = 3;
        }
        public int LockState{ get; set; }
        public int FaultState { get; set; }
        /// <summary>
        /// Stored and logged, but no flag decodes it here.
        /// </summary>
        public int WarningState { get; set; }

        /// <summary>
        /// LockState bits 0 to 3 are service ended, activate ended, full activate ended and battery
        /// low.
        /// </summary>
        public bool ServiceEnded
        {
            get
            {
                return (LockState & 1) == 1;
            }
        }
        public bool ActivateEnded
        {
            get
            {
                return (LockState & 2) == 2;
            }
        }
        public bool FullActivateEnded
        {
            get
            {
                return (LockState & 4) == 4;
            }
        }

        public bool BatteryLow
        {
            get
            {
                return (LockState & 8) == 8;
            }
        }

        /// <summary>
        /// FaultState bits 2 to 5 map to calibration, unit configuration, self test and bump test.
        /// For example, 0x24 sets Calibration and BumpTest.
        /// </summary>
        public bool Calibration
        {
            get
            {
                return (FaultState & 4) == 4;
            }

        }
        public bool UnitConfiguration
        {
            get
            {
                return (FaultState & 8) == 8;
            }
        }
        public bool SelfTest
        {
            get
            {
                return (FaultState & 16) == 16;
            }
        }
        public bool BumpTest
        {
            get
            {
                return (FaultState & 32) == 32;
            }
        }


        public override byte[] GetBytes(ComplianceInterfaces.CommsChannel route, bool no_pin = false)
        {
            // The request goes out with no payload.
            return DoGetBytes(route, null, no_pin);
        }


        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // A shorter response still returns true but leaves all three states at their
                // earlier values, which are zero on a new message.
                if (Length > 2)
                {
                    LockState = Data[0];
                    FaultState = Data[1];
                    WarningState = Data[2];
                    Log.Debug("Got LockandFault state, Lock:" + LockState.ToString("X2") + " Fault:" + FaultState.ToString("X2") + " Warning:" + WarningState.ToString("X2"));
                }
                return true;

            }
            return false;
        }

    }
}
