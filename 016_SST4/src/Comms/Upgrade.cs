/*
 * Drives a firmware upgrade in three message types: one starts the upgrade and receives a CRC
 * seed, one sends a block of image data and receives a CRC, and one ends it with a 16-bit value
 * and receives the new firmware and bootloader version text. Each carries its own command code and
 * a Timeout of 5000.
 */
using System;
using System.Text;
using Language.ResX;
using CommonComms;
using ComplianceInterfaces;

namespace SST4.Comms
{
    public class StartUpgrade : SendableCommsMessage,IHasTimeout
    {
        public StartUpgrade() : base()
        {
            Command = 0x69;
            Timeout = 5000;
            Length = 1; 
        }
        public int Timeout
        {
            get; set;
        }

        public UInt16 CRCSeed
        {
            get;
            set;
        }

        public override bool ProcessResponse()
        {
            // The seed needs at least two bytes of reply.
            if (base.ProcessResponse() && (Length > 1))
            {
                CRCSeed = BitConverter.ToUInt16(Data, 0);
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // The start request is sent with no data payload.
                Data = null;
            }
            return base.GetBytes(route, no_pin);
        }
    }

    public class UpgradeData : SendableCommsMessage,IHasTimeout
    {
        public UpgradeData() : base()
        {
            Command = 0x68;
            Length = 128; 
            Timeout = 5000;
        }
        public int Timeout
        {
            get; set;
        }
        public UInt32 Address
        {
            get;
            set;
        }

        public byte[] ImageData
        {
            get;
            set;
        }

        public UInt16 CRC
        {
            get;
            set;
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse() && (Length > 1))
            {
                // The reply's first two bytes are the CRC reported after this block.
                CRC = BitConverter.ToUInt16(Data, 0);
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // The payload is a fresh copy, so changing ImageData after this call does not
                // alter the bytes already prepared.
                Data = new byte[ImageData.Length];
                Array.Copy(ImageData, Data, ImageData.Length);
            }
            return base.GetBytes(route, no_pin);
        }
    }

    public class EndUpgrade : SendableCommsMessage,IHasTimeout
    {
        public EndUpgrade() : base()
        {
            Command = 0x67;
            Timeout = 5000;
            Length = 1; 
        }
        public int Timeout
        {
            get; set;
        }

        public UInt16 Secret
        {
            get;
            set;
        }

        public String Firmware
        {
            get;
            set;
        }

        public String Bootloader
        {
            get;
            set;
        }

        public bool OK
        {
            get;
            set;
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // The reply is text split at commas: "1.2,3.4" gives Firmware "1.2" and Bootloader
                // "3.4"; null Data is read as zero bytes.
                String[] s = StringExtensions.ByteToString(Data, 0, Data?.Length??0).Split(new char[] { ',' });
                if (s.Length > 0)
                {
                    Firmware = s[0];
                }
                else
                {
                    Firmware = string.Empty;
                }
                // A reply with no comma leaves Bootloader empty.
                if (s.Length > 1)
                {
                    Bootloader = s[1];
                }
                else
                {
                    Bootloader = string.Empty;
                }
                OK = true;
                ComplianceDebug.Log.Debug("Upgraded to Versions " + Firmware+","+Bootloader);
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                if (Sending && !SendRaw)
                {
                    // Secret goes out low byte first, written explicitly so the order does not
                    // depend on the host.
                    Data = new byte[2];
                    Data[1] = (byte)((Secret >> 8)&0xff);
                    Data[0] = (byte)(Secret&0xff);
                }
            }
            return base.GetBytes(route, no_pin);
        }
    }
}
