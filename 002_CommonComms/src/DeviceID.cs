/*
 * Requests the device's identifier string with command 5, allowing up to 32 bytes. The
 * StringResponseMessage base decodes it into Setting, and this class only logs it. SettingUID is a
 * localized label.
 */
namespace CommonComms
{
    using ComplianceDebug;
    public class DeviceID : StringResponseMessage
    {
        public DeviceID()
        {
            Command = 5;
            Length = 0x20;
            MaxLength = 32;
        }

        public override string SettingUID => Language.ResX.AppResources.DeviceID;

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Log.Debug($"Tapped DeviceID: {Setting}");
                return true;
            }
            return false;
        }
    }
}
