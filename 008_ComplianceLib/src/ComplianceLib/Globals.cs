#nullable enable

namespace ComplianceLib
{
    /// <summary>
    /// Code in ComplianceLib.* names Globals.X and finds this class first: it hands each member used
    /// there on to the class that holds it.
    /// </summary>
    public class Globals
    {
        public Globals()
        {
        }

        public static CommonDevice.GasTestOperation CurrentGasTest => CommonDevice.Globals.CurrentGasTest;
        public static ComplianceInterfaces.IDevice CurrentDevice => CommonDevice.Globals.CurrentDevice;
        public static System.Threading.Tasks.Task SetCurrentDevice(ComplianceInterfaces.IDevice value) => CommonDevice.Globals.SetCurrentDevice(value);
        public static bool IsEnforcer => ComplianceData.Globals.IsEnforcer;
        public static ComplianceData.Password.PasswordUses AccessLevel => ComplianceData.Globals.AccessLevel;
        public static bool IsFactoryAccess => ComplianceData.Globals.IsFactoryAccess;
        public static int DeviceType => ComplianceData.Globals.DeviceType;
        public static System.DateTime GasExpiryDate { get => ComplianceCloud.Globals.GasExpiryDate; set => ComplianceCloud.Globals.GasExpiryDate = value; }
    }
}
