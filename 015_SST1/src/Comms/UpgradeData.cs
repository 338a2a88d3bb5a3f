/*
 * Sends one firmware upgrade block (command 0x69) in a 132-byte payload: the 4-byte Address
 * followed by BlockData. ProcessResponse reads the device's first reply byte as Result, where any
 * nonzero value means true.
 */
using ComplianceDebug;
using ComplianceInterfaces;
using CommonComms;
using System;

namespace SST1.Comms
{
    public class UpgradeData : SendableCommsMessage
    {
        public UpgradeData()
        {
            Command = 0x69;
            Length = 130 + 2;
        }

        public bool Result { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Result = Data[0] != 0;
                return true;
            }
            return false;
        }

        public uint Address { get; set; }

        public byte[] BlockData { get; set; }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Data = new byte[130 + 2];

            // BitConverter writes the address in the host machine's byte order.
            Array.Copy(BitConverter.GetBytes(Address), 0, Data, 0, 4);

            // BlockData must fit in the 128 bytes after the address, or Array.Copy throws.
            Array.Copy(BlockData, 0, Data, 4, BlockData.Length);

            Log.Debug("Sending upgrade data for address: " + Address.ToString("X4"));

            return base.GetBytes(route, no_pin);
        }
    }
}
