/*
 * Sends one chunk of an upgrade file with command 81 and keeps the reply's first data byte as the
 * result. FileData must be set before GetBytes is called.
 */
using System;
using ComplianceInterfaces;
using CommonComms;

namespace PDMPRO.Comms
{
    public class UpgradeData : CommsMessage
    {
        public UpgradeData()
        {
            Command = 81;
        }

        public byte[] FileData { get; set; }
        public uint Offset { get; set; }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Data = new byte[4 + FileData.Length];
            // The offset fills bytes 0-3 in host byte order and the chunk follows from byte 4, so
            // a 128-byte chunk makes a 132-byte payload.
            Array.Copy(BitConverter.GetBytes(Offset),Data,4);
            Array.Copy(FileData,0, Data,4,FileData.Length);

            return base.GetBytes(route, no_pin);
        }

        public byte Result { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Result = Data[0];
                return true;
            }
            return false;
        }
    }
}
