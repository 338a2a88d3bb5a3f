// Stands in for Xamarin.Essentials.DeviceDisplay: the host has no screen timeout, so KeepScreenOn is only kept.
namespace Xamarin.Essentials
{
    public static class DeviceDisplay
    {
        public static bool KeepScreenOn { get; set; }
    }
}
