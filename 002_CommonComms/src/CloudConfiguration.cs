/*
 * Reads or writes the cloud settings, command 15. The 9-byte payload is an enabled flag byte
 * followed by the site identifier padded to 8 bytes. When not sending, the base class sends an
 * empty request. ProcessResponse decodes only bit 0 of the flag byte, and reads the identifier as
 * ASCII with the padding stripped.
 */
using System;
using ComplianceInterfaces;
using ComplianceDebug;

namespace CommonComms
{
    public class CloudConfiguration : SendableCommsMessage
    {
        public CloudConfiguration() : base()
        {
            Command = 15;
            Length = 9;
        }

        public bool Enabled { get; set; }

        public string SiteID { get; set; } // must be within 8 bytes

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && (!SendRaw))
            {
                // Rebuilt on each call unless SendRaw is set, in which case the existing Data is
                // framed unchanged.
                Data = new byte[Length];
                Data[0] = (byte)(Enabled ? 1 : 0);
                // Exactly 8 bytes are copied into offsets 1 to 8, so the identifier always fills
                // its slot whatever its length.
                Array.Copy(SiteID.GetBytes(8), 0, Data, 1, 8);
            }
            return base.GetBytes(route, no_pin);
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                if (Data == null || Data.Length < 9)
                    return false;
                var index = 0;
                // Only bit 0 is read, so other bits in the flag byte do not affect Enabled.
                Enabled = (Data[0] & 1) == 1;
                index++;
                // Strips NUL padding, then surrounding whitespace, then NULs again. For example,
                // "SITE1" followed by three NUL bytes becomes "SITE1".
                SiteID = System.Text.Encoding.ASCII.GetString(Data, index, 8).Trim('\0').Trim().Trim('\0');
                Log.Debug("Tapped CloudConfig: Enabled:" + Enabled.ToString() + " SiteID: " + SiteID);
                return true;
            }
            return false;
        }
    }
}
