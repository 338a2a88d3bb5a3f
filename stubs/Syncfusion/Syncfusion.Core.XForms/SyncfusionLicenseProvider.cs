// Stand-in for Syncfusion.Licensing: takes the app's licence key and unlocks nothing, since nothing here is locked.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>
        /// Accepts the key; it is neither checked nor kept.
        /// </summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
