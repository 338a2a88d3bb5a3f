using System;
using System.Threading.Tasks;
using SQLite;
using ComplianceInterfaces;

namespace Compliance.Data
{
	/// <summary>
	/// Cloud settings of the station in Enforcer mode
	/// </summary>
	public class EnforcerConfig : ICloudSetup
	{
		public EnforcerConfig()
		{
			EnableSave = true;
		}

		/// <summary>
		/// Load the stored configuration, or a new one when none is stored
		/// </summary>
		/// <returns></returns>
		public static async Task<EnforcerConfig> Load()
		{
			var config = await Database.Instance.DB.Table<EnforcerConfig>().FirstOrDefaultAsync();
			if (config == null)
				config = new EnforcerConfig();
			return config;
		}

		/// <summary>
		/// Save the configuration
		/// </summary>
		/// <returns></returns>
		public async Task Save()
		{
			if (ID != 0)
				await Database.Instance.DB.UpdateAsync(this);
			else
				await Database.Instance.DB.InsertAsync(this);
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public bool UseCloud { get; set; }
		public string StationName { get; set; }
		public string Location { get; set; }
		public string EnforcerSerialNumber { get; set; }
		public string ComplianceURL { get; set; }
		public string SiteUID { get; set; }
		public string ServerURL { get; set; }
		public string DeviceUID { get; set; }

		/// <summary>
		/// The real-time server (ServerURL) is sent with the registration
		/// </summary>
		[Ignore]
		public bool AllowServer { get { return true; } }

		[Ignore]
		public bool EnableSave { get; set; }
	}
}
