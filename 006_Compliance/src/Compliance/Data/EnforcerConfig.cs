using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Cloud settings of the station in Enforcer mode
	/// </summary>
	public class EnforcerConfig : CloudConfig<EnforcerConfig>
	{
		public string Location { get; set; }
		public string EnforcerSerialNumber { get; set; }

		/// <summary>
		/// The real-time server (ServerURL) is sent with the registration
		/// </summary>
		[Ignore]
		public override bool AllowServer { get { return true; } }
	}
}
