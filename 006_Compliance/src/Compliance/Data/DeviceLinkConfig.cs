using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Cloud settings of the station in DeviceLink mode
	/// </summary>
	public class DeviceLinkConfig : CloudConfig<DeviceLinkConfig>
	{
		public string CompanyName { get; set; }

		/// <summary>
		/// Live readings go to the real-time server (ServerURL)
		/// </summary>
		[Ignore]
		public override bool AllowServer { get { return true; } }
	}
}
