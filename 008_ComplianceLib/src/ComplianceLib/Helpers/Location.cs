/*
 * Returns the device's latitude and longitude as a two-element array. It falls back to the last
 * known location and returns {0, 0} when location services are off, no fix is found or any
 * exception is thrown.
 */
using System;
using System.Threading.Tasks;
using ComplianceInterfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.Helpers
{
	public class Location
	{
		public Location ()
		{
		}

		public async static Task<double[]> GetLatLong()
		{
			try
			{
				// A failure here, including a missing ILocationServices registration, lands in the
				// catch and yields {0, 0}.
				if(!DependencyService.Get<ILocationServices>().IsLocationServiceEnabled())
				{
					ComplianceDebug.Log.Debug ("*** No location service", "GetLatLong", "/Users/devuser/Projects/watchgas/ComplianceLib/Helpers/Location.cs",21);
					return new double[] { 0,0 };
				}

				var request = new GeolocationRequest (GeolocationAccuracy.Best);
				var location = await Geolocation.GetLocationAsync (request);

				if (location == null) {
					// Used only when a fresh high-accuracy fix returns null.
					location = await Xamarin.Essentials.Geolocation.GetLastKnownLocationAsync();
				}

				if (location != null) {
					bool fake = location.IsFromMockProvider;
					return  new double[] { location.Latitude, location.Longitude};
				}
			} catch (Exception ex)
			{
				ComplianceDebug.Log.Debug ("No location", "GetLatLong" , "/Users/devuser/Projects/watchgas/ComplianceLib/Helpers/Location.cs",47);
			}

			// Reached when both lookups return null, and after any logged exception.
			return new double[] { 0,0 };

		}
	}
}
