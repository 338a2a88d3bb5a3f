using Android.Content;
using Android.Locations;
using ComplianceInterfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Compliance.Droid.LocationServices))]
namespace Compliance.Droid
{
    public class LocationServices : ILocationServices
    {
        /// <summary>
        /// True when either the GPS or the network location provider is switched on.
        /// </summary>
        public bool IsLocationServiceEnabled()
        {
            var manager = Android.App.Application.Context.GetSystemService(Context.LocationService) as LocationManager;
            return manager != null && (manager.IsProviderEnabled(LocationManager.GpsProvider) || manager.IsProviderEnabled(LocationManager.NetworkProvider));
        }
    }
}
