/*
 * Reads a 4-byte compliance bitmask from a device response (command 0xA) and exposes single bits
 * as boolean flags. ProcessResponse stores the UInt32 in Compliance. Each property tests one bit,
 * from 0x001 up to 0x400, so the flags are meaningful only after a successful ProcessResponse or
 * after Compliance is set directly.
 */
using System;

namespace CommonComms
{
    using ComplianceDebug;


    public class ComplianceStatus : CommonComms.CommsMessage
    {
        public ComplianceStatus()
        {
            Command = 0xA;
            Length = 4;
        }

        public uint Compliance { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // The X4 format pads to at least four hex digits; higher set bits still print.
                Compliance = BitConverter.ToUInt32(Data, 0);
                Log.Debug($"Tapped Compliance: {Compliance:X4}");
                return true;
            }
            return false;
        }

        public bool BatteryVoltage
        {
            // For example, Compliance 0x0105 makes BatteryVoltage, Calibration and
            // CalibrationFailed true and every other flag false.
            get { return (Compliance & 0x0001) == 0x0001; }
        }

        public bool BatteryState
        {
            get { return (Compliance & 0x0002) == 0x0002; }
        }

        public bool Calibration
        {
            get { return (Compliance & 0x04) == 0x04; }
        }

        public bool BumpTest
        {
            get { return (Compliance & 0x08) == 0x08; }
        }

        public bool BreatheTest
        {
            get { return (Compliance & 0x10) == 0x10; }
        }

        public bool Alarms
        {
            get { return (Compliance & 0x20) == 0x20; }
        }

        public bool Service
        {
            get { return (Compliance & 0x40) == 0x40; }
        }

        public bool Expired
        {
            get { return (Compliance & 0x80) == 0x80; }
        }

        public bool CalibrationFailed
        {
            get { return (Compliance & 0x100) == 0x100; }
        }

        public bool BumpTestFailed
        {
            get { return (Compliance & 0x200) == 0x200; }
        }

        public bool SelfTestFailed
        {
            get { return (Compliance & 0x400) == 0x400; }
        }
    }
}
