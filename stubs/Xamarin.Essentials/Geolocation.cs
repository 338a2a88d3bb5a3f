// Stands in for Xamarin.Essentials.Geolocation: no GPS here; a fix comes only from COMPLIANCE_GPS ("lat,lon").
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync()
        {
            // This stub always gives null, where Xamarin.Essentials returns the platform's cached
            // location when it has one.
            return Task.FromResult<Location>(null);
        }

        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            string gps = Environment.GetEnvironmentVariable("COMPLIANCE_GPS");
            if (string.IsNullOrEmpty(gps))
            {
                return Task.FromResult<Location>(null);
            }
            string[] parts = gps.Split(',');
            // The position is set, not measured, so it is marked as from a mock provider.
            return Task.FromResult(new Location
            {
                Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture),
                IsFromMockProvider = true
            });
        }
    }

    public enum GeolocationAccuracy
    {
        Best
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy)
        {
            DesiredAccuracy = accuracy;
        }

        public GeolocationAccuracy DesiredAccuracy { get; }
    }

    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public bool IsFromMockProvider { get; set; }
    }
}
