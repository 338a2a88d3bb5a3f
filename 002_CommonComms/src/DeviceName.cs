/*
 * Requests the device's name string with command 23, allowing up to 32 bytes. The
 * StringResponseMessage base decodes it into Setting, and this class only logs it. SettingUID is a
 * localized label.
 */
namespace CommonComms
{
    using ComplianceDebug;
    public class DeviceName : StringResponseMessage
    {
        public DeviceName()
        {
            Command = 23;
            Length = 0x20;
            MaxLength = 0x20;
        }

        public override string SettingUID => Language.ResX.AppResources.Device_Name;

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Log.Debug($"Tapped DeviceName: {Setting}");
                return true;
            }
            return false;
        }
    }
}
