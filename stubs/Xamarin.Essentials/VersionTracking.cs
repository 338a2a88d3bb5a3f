// Stands in for Xamarin.Essentials.VersionTracking: the version is the entry assembly's (Major.Minor.Build).
using System.Reflection;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        private static string trackedVersion;

        public static string CurrentVersion => trackedVersion ?? EntryVersion();

        public static void Track()
        {
            trackedVersion = EntryVersion();
        }

        private static string EntryVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
    }
}
