using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using ComplianceInterfaces;

namespace Compliance.Data
{
	/// <summary>
	/// Table of imported upgrade packages: what each holds, where its files were unpacked,
	/// and the hash and checksums read from its upgradeinfo.xml
	/// </summary>
	public class UpgradeInfo : IUpgradeInfo
	{
		/// <summary>
		/// Get all upgrades for a device type
		/// </summary>
		/// <param name="device_type"></param>
		/// <returns></returns>
		public static async Task<List<UpgradeInfo>> GetItemsAsync(int device_type)
		{
			return await Database.Instance.DB.Table<UpgradeInfo>().Where(f => f.DeviceType == device_type).ToListAsync();
		}

		/// <summary>
		/// Get the stored upgrade with this device type, version and PCB, or null
		/// </summary>
		/// <param name="device_type"></param>
		/// <param name="version"></param>
		/// <param name="pcb"></param>
		/// <returns></returns>
		public static async Task<UpgradeInfo> ItemExistsAsync(int device_type, string version, string pcb)
		{
			return await Database.Instance.DB.Table<UpgradeInfo>().Where(f => f.DeviceType == device_type && f.UpgradeVersion == version && f.PCB == pcb).FirstOrDefaultAsync();
		}

		/// <summary>
		/// Save a record, inserting it when it has no ID yet
		/// </summary>
		/// <returns></returns>
		public async Task AddItemAsync()
		{
			if (ID != 0)
				await Database.Instance.DB.UpdateAsync(this);
			else
				await Database.Instance.DB.InsertAsync(this);
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public string Hash { get; set; }
		public string FirmwareCSUM { get; set; }
		public string BootloaderCSUM { get; set; }
		public bool HasFirmware { get; set; }
		public bool HasBootloader { get; set; }
		public int DeviceType { get; set; }
		public string PCB { get; set; }
		public string FirmwareVersion { get; set; }
		public string BootloaderVersion { get; set; }
		public string FirmwarePath { get; set; }
		public string BootloaderPath { get; set; }
		public string RootPath { get; set; }
		public string UpgradeVersion { get; set; }
		public string RequiresApp { get; set; }
	}
}
