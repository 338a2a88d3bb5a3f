using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using CommonComms;

namespace SST1.Comms
{
    /// <summary>
    /// Opens the firmware transfer; the request carries no payload. ProcessFile reads the Intel hex
    /// firmware file into the UpgradeData blocks that follow it, 128 bytes each from the image's
    /// start address.
    /// </summary>
    public class StartUpgrade : SendableCommsMessage
    {
        public StartUpgrade()
        {
            Command = (byte)0x6A;
            Length = 0;
            UpgradeMessages = new List<ICommsMessage>();
        }

        public List<ICommsMessage> UpgradeMessages { get; private set; }

        /// <summary>
        /// Throws when the file is missing or is not a valid hex file.
        /// </summary>
        public void ProcessFile(string path, int deviceType)
        {
            IntelHexFile file = new IntelHexFile(path);
            UpgradeMessages = new List<ICommsMessage>();
            for (uint offset = 0; offset < file.Length; offset += 128)
            {
                byte[] block = new byte[Math.Min(128, file.Length - offset)];
                file.ReadData(block, offset, block.Length);
                UpgradeMessages.Add(new UpgradeData { Address = file.StartAddress + offset, BlockData = block, Sending = true });
            }
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Data = null;

            return base.GetBytes(route, no_pin);
        }
    }
}
