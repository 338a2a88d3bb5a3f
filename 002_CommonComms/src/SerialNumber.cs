/*
 * Reads the device serial number as a fixed 16-byte string message. When Validate is on, which is
 * the default, any serial that is empty or holds characters other than letters, digits,
 * underscores and spaces is replaced with "Invalid".
 */
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;

namespace CommonComms
{
    /// <summary>
    /// Is setting
    /// </summary>
    public class SerialNumber : StringResponseMessage, IAlsoEnforcerMessage
    {
        public SerialNumber()
        {
            Command = 0x01;
            Length = 0x10;
            MaxLength = 16;
            Validate = true;
        }

        public bool Validate { get; set; }

        public override string SettingUID => AppResources.SerialNumber;

        public override bool ProcessResponse()
        {

            if (base.ProcessResponse())
            {
                Log.Debug($"Tapped SerialNumber: {Setting}");
                if (Validate)
                {
                    // Setting is read trimmed, so a reply of only spaces or NULs counts as empty
                    // and becomes "Invalid".
                    Setting = Setting.ValidateSerialString("Invalid");
                }
                Log.Debug($"Checked SerialNumber: {Setting}");
                return true;
            }

            return false;
        }

    }
}
