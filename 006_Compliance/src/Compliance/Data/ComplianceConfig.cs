using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Cloud settings of the station in Compliance mode
	/// </summary>
	public class ComplianceConfig : CloudConfig<ComplianceConfig>
	{
		public string Location { get; set; }

		/// <summary>
		/// No real-time server in Compliance mode
		/// </summary>
		[Ignore]
		public override bool AllowServer { get { return false; } }
	}
}
