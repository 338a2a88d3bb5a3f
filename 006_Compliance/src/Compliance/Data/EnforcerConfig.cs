using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Cloud settings of the station in Enforcer mode
	/// </summary>
	public class EnforcerConfig : CloudConfig<EnforcerConfig>
	{
		public string Location { get; set; }
		string _EnforcerSerialNumber;
		public string EnforcerSerialNumber { get => _EnforcerSerialNumber; set => SetProperty(ref _EnforcerSerialNumber, value); }

		/// <summary>
		/// The real-time server (ServerURL) is sent with the registration
		/// </summary>
		[Ignore]
		public override bool AllowServer { get { return true; } }
	}
}
