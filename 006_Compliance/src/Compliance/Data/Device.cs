using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using ComplianceInterfaces;

namespace Compliance.Data
{
	/// <summary>
	/// Table of the detectors that have been scanned, one record for each device type and serial
	/// number
	/// </summary>
	public class Device
	{
		/// <summary>
		/// Find the record of a device
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		private static async Task<Device> Find(IDevice device)
		{
			int device_type = device.DeviceType;
			string serial_number = device.SerialNumber;
			return await Database.Instance.DB.Table<Device>().Where(f => f.DeviceType == device_type && f.SerialNumber == serial_number).FirstOrDefaultAsync();
		}

		/// <summary>
		/// Find the record of a device, or a new one for it
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		private static async Task<Device> FindOrNew(IDevice device)
		{
			Device record = await Find(device);
			if (record == null)
				record = new Device() { DeviceType = device.DeviceType, SerialNumber = device.SerialNumber, DeviceName = device.Name };
			return record;
		}

		/// <summary>
		/// Save a record
		/// </summary>
		/// <returns></returns>
		protected async Task SaveRecord()
		{
			if (ID != 0)
				await Database.Instance.DB.UpdateAsync(this);
			else
				await Database.Instance.DB.InsertAsync(this);
		}

		/// <summary>
		/// Get the record ID of a device, adding a record when it has none
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		public static async Task<int> GetDeviceID(IDevice device)
		{
			Device record = await FindOrNew(device);
			if (record.ID == 0)
				await record.SaveRecord();
			return record.ID;
		}

		/// <summary>
		/// Record that a device has been scanned
		/// </summary>
		/// <param name="device"></param>
		/// <param name="timestamp"></param>
		/// <returns></returns>
		public static async Task DeviceScanned(IDevice device, uint timestamp)
		{
			Device record = await FindOrNew(device);
			record.DeviceName = device.Name;
			record.LastConnectionTime = timestamp;
			await record.SaveRecord();
		}

		/// <summary>
		/// Record the user a device is assigned to
		/// </summary>
		/// <param name="device"></param>
		/// <param name="user"></param>
		/// <returns></returns>
		public static async Task SetDeviceUser(IDevice device, string user)
		{
			Device record = await FindOrNew(device);
			record.LastUser = user;
			await record.SaveRecord();
		}

		/// <summary>
		/// Get all devices
		/// </summary>
		/// <returns></returns>
		public static async Task<List<Device>> GetDevices()
		{
			return await Database.Instance.DB.Table<Device>().ToListAsync();
		}

		/// <summary>
		/// Delete all records
		/// </summary>
		/// <returns></returns>
		public static async Task DeleteAll()
		{
			await Database.Instance.DB.DeleteAllAsync<Device>();
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public int DeviceType { get; set; }
		public string DeviceName { get; set; }
		public string SerialNumber { get; set; }
		public string LastUser { get; set; }
		public uint LastConnectionTime { get; set; }
	}

	public static class DeviceExtensions
	{
		/// <summary>
		/// Record the user a device is assigned to
		/// </summary>
		/// <param name="device"></param>
		/// <param name="user"></param>
		/// <returns></returns>
		public static Task SetDeviceUser(this IDevice device, string user)
		{
			return Device.SetDeviceUser(device, user);
		}
	}
}
