/*
 * Holds shared settings: endpoint paths that Communicator appends to ComplianceURL, the ping
 * interval, and static values read by the ping loop and by Dockster.
 */
using System;

namespace ComplianceCloud
{
    public class Globals
    {
        public const string UnitURL = "/Units/PingUnit";
        public const string EventLogURL = "/Units/EventLog";
        public const string PingURL = "/Readers/PingReader";
        public const string RegisterURL = "/Readers/RegisterReader";
        public const string HealthURL = "/Units/Health";
        /// <summary>
        /// Milliseconds between pings, used as the ping loop's wait timeout.
        /// </summary>
        public const int PingInterval = 5000;

        public static string DeviceUID { get; set; }

		public static string GetUID()
		{
			var phone = Xamarin.Forms.DependencyService.Get<ComplianceInterfaces.IPhone>();
			// Stays an empty string when no IPhone implementation is registered.
			string identifier = "";
            if (phone != null)
                identifier = phone.GetIdentifier();
			return identifier;
		}

        public static string ServerURL { get; set; }

		public static DateTime GasExpiryDate { get; set; }

		public static string ComplianceURL = "https://compliance-server.example";
	}
}
