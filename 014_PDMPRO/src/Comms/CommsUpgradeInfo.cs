/*
 * Describes a firmware or bootloader image to the device ahead of an upgrade. The constructor
 * copies the image's CRC, length and start address from the IntelHexFile. GetBytes packs these,
 * with the upgrade type and version, into a 15-byte payload for command 0x50.
 */
using System;
using System.Text;
using ComplianceInterfaces;
using CommonComms;

namespace PDMPRO.Comms
{
    public class CommsUpgradeInfo : CommsMessage
    {

        public enum UpgradeTypes
        {
            bootloader,
            firmware
        };

        private IntelHexFile _file;

        public UpgradeTypes UpgradeType { get; set; }
        public UInt32 FileLength { get; set; }
        public UInt32 Crc { get; set; }
        public UInt32 Address { get; set; }
        public UInt16 Version { get; set; }

        public CommsUpgradeInfo(IntelHexFile file, UpgradeTypes upgradeType, int version)
        {
            base.Command = 0x50;
            _file = file;
            Crc = _file.Crc;
            FileLength = _file.Length;
            Version = (UInt16)version;
            Address = _file.StartAddress;
            UpgradeType = upgradeType;
            AwaitReply = false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            // The layout is byte 0 type, bytes 1–4 length, 5–8 CRC, 9–12 start address and 13–14
            // version, each in the platform's byte order. Only the first byte of the short type is
            // kept, so bootloader sends 0 and firmware 1 on a little-endian machine.
            Data = new byte[15];
            int offset = 0;
            Array.Copy(BitConverter.GetBytes((short)UpgradeType), 0, Data, offset, 1);
            offset += 1;
            Array.Copy(BitConverter.GetBytes(FileLength), 0, Data, offset, 4);
            offset += 4;
            Array.Copy(BitConverter.GetBytes(Crc), 0, Data, offset, 4);
            offset += 4;
            Array.Copy(BitConverter.GetBytes(Address), 0, Data, offset, 4);
            offset += 4;
            Array.Copy(BitConverter.GetBytes(Version), 0, Data, offset, 2);
            offset += 2;
            return base.GetBytes(route, no_pin);
        }

        public override bool ProcessResponse()
        {
            return base.ProcessResponse();
        }



    }
}
