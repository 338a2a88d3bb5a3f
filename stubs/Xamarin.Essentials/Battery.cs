// Stands in for Xamarin.Essentials.Battery: the power source is read from the host's /sys/class/power_supply.
using System.IO;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Xamarin.Essentials' BatteryPowerSource also has Usb and Wireless; this stub's enum has only
    /// these three values.
    /// </summary>
    public enum BatteryPowerSource
    {
        Unknown,
        Battery,
        AC
    }

    public static class Battery
    {
        private const string SupplyFolder = "/sys/class/power_supply";

        public static BatteryPowerSource PowerSource
        {
            get
            {
                if (!Directory.Exists(SupplyFolder))
                {
                    return BatteryPowerSource.Unknown;
                }
                var source = BatteryPowerSource.Unknown;
                foreach (string supply in Directory.GetDirectories(SupplyFolder))
                {
                    string type = Read(supply, "type");
                    if (type == "Battery" && Read(supply, "status") == "Discharging")
                    {
                        return BatteryPowerSource.Battery;
                    }
                    if (type == "Mains" && Read(supply, "online") == "1")
                    {
                        source = BatteryPowerSource.AC;
                    }
                }
                return source;
            }
        }

        private static string Read(string supply, string name)
        {
            string path = Path.Combine(supply, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }
}
