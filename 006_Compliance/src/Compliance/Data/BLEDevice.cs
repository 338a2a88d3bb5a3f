using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Table of the detectors paired over Bluetooth LE
	/// </summary>
	public class BLEDevice : Device
	{
		/// <summary>
		/// Save a record
		/// </summary>
		/// <returns></returns>
		public async Task Save()
		{
			await SaveRecord();
		}

		/// <summary>
		/// Delete this record
		/// </summary>
		/// <returns></returns>
		public async Task Delete()
		{
			await Database.Instance.DB.DeleteAsync(this);
		}

		/// <summary>
		/// Get all paired devices
		/// </summary>
		/// <returns></returns>
		public static new async Task<List<BLEDevice>> GetDevices()
		{
			return await Database.Instance.DB.Table<BLEDevice>().ToListAsync();
		}

		public string ConnectionId { get; set; }
		public string PIN { get; set; }
		public string Name { get; set; }
		public string Version { get; set; }
	}
}
