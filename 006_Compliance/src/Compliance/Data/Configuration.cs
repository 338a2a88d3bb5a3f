using System;
using System.Globalization;
using System.Threading.Tasks;
using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Table of application settings, one record for each setting
	/// </summary>
	public class Configuration
	{
		/// <summary>
		/// Stored as numbers, so members keep their values
		/// </summary>
		public enum SettingTypes
		{
			OperatingMode = 0,	// 0 = DeviceLink, 1 = Compliance, 2 = Enforcer; cleared by a factory reset
			NFC_PIN = 1,
			CACHE_DATA = 2,		// delete old data at housekeeping
			Debugging = 3,
			SEND_GPS_ON_ALARM = 4,
			ASSIGN_CHECK = 5,
			UNASSIGN_SITEID = 6
		}

		/// <summary>
		/// Get the record of a setting, or null
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		private async Task<Configuration> GetItem(SettingTypes setting)
		{
			int s = (int)setting;
			return await Database.Instance.DB.Table<Configuration>().Where(f => f.Setting == s).FirstOrDefaultAsync();
		}

		public async Task<int> GetSettingAsInt(SettingTypes setting, int default_value = 0)
		{
			var item = await GetItem(setting);
			if (item != null && int.TryParse(item.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
				return value;
			return default_value;
		}

		public async Task<bool> GetSettingAsBool(SettingTypes setting)
		{
			var item = await GetItem(setting);
			if (item != null && bool.TryParse(item.Value, out bool value))
				return value;
			return false;
		}

		/// <summary>
		/// Store a setting, replacing its value
		/// </summary>
		/// <param name="setting"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public async Task SetSetting(SettingTypes setting, object value)
		{
			var item = await GetItem(setting);
			if (item == null)
				item = new Configuration() { Setting = (int)setting };
			item.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
			if (item.ID != 0)
				await Database.Instance.DB.UpdateAsync(item);
			else
				await Database.Instance.DB.InsertAsync(item);
		}

		/// <summary>
		/// Delete the records of a setting
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		public async Task DeleteItemBySettingAsync(int setting)
		{
			await Database.Instance.DB.Table<Configuration>().DeleteAsync(f => f.Setting == setting);
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public int Setting { get; set; }
		public string Value { get; set; }
	}
}
