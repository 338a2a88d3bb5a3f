/*
 * Holds application-wide static state: the access level, the device type chosen at startup and the
 * configuration loaded for it. SetDeviceType must run first, since it loads Config and copies its
 * cloud URLs and device id into ComplianceCloud.Globals, and the AccessLevel setter reads
 * DeviceType to decide whether NFC PIN checks are turned back on.
 */
using ComplianceInterfaces;
using ComplianceDebug;
using System;
using System.Threading.Tasks;

namespace ComplianceData
{
    /// <summary>
    /// Globals.
    /// Stores settings that are used across the application
    /// </summary>
    public class Globals
    {
        private static Password.PasswordUses _AccessLevel;
        public static Password.PasswordUses AccessLevel
        {
            get { return _AccessLevel; }
            set
            {
                _AccessLevel = value;
                // Admin and Factory access always turn off the NFC PIN check; other levels turn it
                // on only when DeviceType is 0 and otherwise leave it as it was.
                if (_AccessLevel == Password.PasswordUses.Admin || _AccessLevel == Password.PasswordUses.Factory)
                {
                    CommonComms.Globals.EnforceNFCPin = false;
                }
                else
                {
                    if (DeviceType == 0)
                    {   // Only for DeviceLink
                        CommonComms.Globals.EnforceNFCPin = true;
                    }
                }
            }
        }
        public static bool IsServiceAccess { get; set; } = false;
        public static bool IsFactoryAccess { get; set; } = false;

        public static bool IsEnforcer
        {
            get
            {
                // True only for DeviceType 2.
                return DeviceType == 2;
            }
        }
        // 0 = Devicelink
        // 1 = Compliance
        // 2 = Enforcer
        public static int DeviceType { get; private set; }

        public static ICloudSetup Config { get; set; }

        public static Compliance.Data.EnforcerSetup EnforcerSetup { get; set; }

        public async static Task SetDeviceType(int deviceType)
        {
            // DeviceType is set before the switch so later reads of IsEnforcer and the AccessLevel
            // setter see the new type.
            DeviceType = deviceType;
            switch (DeviceType)
            {
                // Any type other than 0, 1 or 2 leaves Config null, so the cloud settings below
                // are not changed.
                default:
                    Config = null;
                    break;
                case 0:
                    Config = await Compliance.Data.DeviceLinkConfig.Load();
                    CommonComms.Globals.EnforceNFCPin = true;
                    // For type 0 the stored NFC_PIN setting is read into the shared comms globals
                    // as well as turning the PIN check on.
                    CommonComms.Globals.CurrentNFCPIN = await (new Compliance.Data.Configuration()).GetSettingAsInt(Compliance.Data.Configuration.SettingTypes.NFC_PIN);
                    break;
                case 1:
                    Config = await Compliance.Data.ComplianceConfig.Load();
                    CommonComms.Globals.EnforceNFCPin = false;
                    break;
                case 2:
                    Config = await Compliance.Data.EnforcerConfig.Load();
                    // Type 2 also loads EnforcerSetup; for other types it keeps whatever value it
                    // had.
                    EnforcerSetup = await Compliance.Data.EnforcerSetup.Load();
                    CommonComms.Globals.EnforceNFCPin = false;
                    break;
            }
            if (Config!= null)
            {
                ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
                ComplianceCloud.Globals.ServerURL = Config.ServerURL;
                ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;
            }
 
        }

    }
}
