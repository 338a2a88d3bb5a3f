/*
 * Three firmware-upgrade messages follow one pattern: while sending, GetBytes fills Data with the
 * request payload before the base class frames it, and ProcessResponse decodes reply Data once the
 * base check passes. StartUpgrade sends no payload and gets a 16-bit CRC seed, UpgradeData sends a
 * copy of an image chunk and gets a 16-bit CRC, and EndUpgrade sends a 16-bit secret and gets
 * version text. The byte order of these 16-bit values follows Communicator.Instance.IsBigEndian.
 */
using System;
using ComplianceInterfaces;
using System.Buffers.Binary;
using CommonComms;
using System.Diagnostics;
namespace USBComms.Comms
{
    public class StartUpgrade : SendableCommsMessage,IEnforcerMessage,IHasTimeout
    {
        public StartUpgrade()
        {
            Command = 105;
            Timeout = 5000;
            Length = 1;
        }

        public int Timeout
        {
            get; set;
        }
        public ushort CRCSeed
        {
            get;set;
        }

        public override bool ProcessResponse()
        {
			// A reply of one byte or less returns false even after the base check passes, since
			// the seed needs two bytes of Data.
			if (base.ProcessResponse() && (Length > 1))
            {
                // BitConverter reads in host order; on a big-endian link the value is
                // byte-swapped, so bytes 0x12,0x34 give 0x1234 on a little-endian host.
                if(Communicator.Instance.IsBigEndian)
                    CRCSeed = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt16(Data, 0));
                else
                    CRCSeed = BitConverter.ToUInt16(Data, 0);
				return true;
            }
            return false;
        }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // Clearing Data makes the start request go out with no payload.
                Data = null;
            }
            return base.GetBytes(route, no_pin);

        }
    }
    public class UpgradeData : SendableCommsMessage, IEnforcerMessage, IHasTimeout
    {
        public UpgradeData( )
        {
            Command = 104;
            Length = 128;
            Timeout = 5000;
        }
        public int Timeout
        {
            get; set;
        }
        public uint Address
        {
            get; set;
        }
        public byte[] ImageData
        {
            get; set;
        }
        public ushort CRC
        {
            get; set;
        }

        public override bool ProcessResponse()
        {
			if (base.ProcessResponse() && (Length > 1))
			{
				if (Communicator.Instance.IsBigEndian)
					CRC = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt16(Data, 0));
				else
					CRC = BitConverter.ToUInt16(Data, 0);
				return true;
			}
			return false;
        }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // ImageData must be set before sending; it is copied into a new array, so later
                // changes to ImageData do not alter this frame.
                Data = new byte[ImageData.Length];
                System.Array.Copy(ImageData, Data, ImageData.Length);
            }
            return base.GetBytes(route, no_pin);           
        }

    }
    public class EndUpgrade : SendableCommsMessage, IEnforcerMessage, IHasTimeout
    {
        public EndUpgrade()
        {
            Command = 103;
            Timeout = 5000;
            Length = 1;
        }

        public int Timeout
        {
            get; set;
        }
        public ushort Secret
        {
            get; set;
        }
        public string Firmware
        {
            get;set;
        }
        public string Bootloader
        {
            get;set;
        }
        public bool OK
        {
            get;set;
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // The whole reply is decoded as text, e.g. "3.1,2.0" gives Firmware "3.1" and
                // Bootloader "2.0"; with no comma Bootloader is left empty.
                var start = Data?.Length ?? 0;
                var vers = StringExtensions.ByteToString(Data, 0, start);
                var versions = vers.Split(',');
                if (versions.Length > 0)
                    Firmware = versions[0];
                else
                    Firmware = string.Empty;
                if (versions.Length > 1)
                    Bootloader = versions[1];
                else
                    Bootloader = string.Empty;
                // OK becomes true only here, after a reply passes the base check.
                OK = true;
                ComplianceDebug.Log.Debug(string.Format("Upgraded to Versions {0},{1}", Firmware, Bootloader));
                return true;
            }
            return false;
        }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                const int DATA_LENGTH = 2;
                const int MSB_SECRET = 0;
                const int LSB_SECRET = 1;
                Data = new byte[DATA_LENGTH];
				// Secret 0x1234 is sent as 0x12,0x34 on a big-endian link and as 0x34,0x12
				// otherwise; the constant names describe only the big-endian layout.
				if (Communicator.Instance.IsBigEndian)
				{
					Data[MSB_SECRET] = (byte)((Secret >> 8) & 0xff);
					Data[LSB_SECRET] = (byte)(Secret & 0xff);
				}
				else
				{
					Data[LSB_SECRET] = (byte)((Secret >> 8) & 0xff);
					Data[MSB_SECRET] = (byte)(Secret & 0xff);
				}
            }
            return base.GetBytes(route, no_pin);

        }

    }
}
