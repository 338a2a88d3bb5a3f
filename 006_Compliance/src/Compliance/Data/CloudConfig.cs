using System;
using System.Threading.Tasks;
using SQLite;
using ComplianceInterfaces;

namespace Compliance.Data
{
	/// <summary>
	/// Cloud settings of the station, one row a mode
	/// </summary>
	public abstract class CloudConfig<T> : Compliance.ViewModels.BaseModel, ICloudSetup where T : CloudConfig<T>, new()
	{
		/// <summary>
		/// Load the stored configuration, or a new one when none is stored
		/// </summary>
		/// <returns></returns>
		public static async Task<T> Load()
		{
			var config = await Database.Instance.DB.Table<T>().FirstOrDefaultAsync();
			if (config == null)
				config = new T();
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
		public string ComplianceURL { get; set; }
		public string SiteUID { get; set; }
		public string ServerURL { get; set; }
		public string DeviceUID { get; set; }

		/// <summary>
		/// Whether the real-time server (ServerURL) is used in this mode
		/// </summary>
		[Ignore]
		public abstract bool AllowServer { get; }

		[Ignore]
		public bool EnableSave { get; set; } = true;
	}
}
