// Stands in for Android.Locations.LocationManager: the host's only position source is the COMPLIANCE_GPS fix that the Xamarin.Essentials stand-in reads.
using System;

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        internal LocationManager()
        {
        }

        /// <summary>GPS is on while the host has a fix to give (COMPLIANCE_GPS set); there is no network location here.</summary>
        public bool IsProviderEnabled(string provider)
        {
            return provider == GpsProvider && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("COMPLIANCE_GPS"));
        }
    }
}
