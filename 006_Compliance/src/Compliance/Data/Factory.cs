/*
 * Clears stored data by awaiting, one after another, deletion of devices, event log rows, the
 * DeviceLinkConfig, ComplianceConfig and EnforcerConfig tables, then DeleteItemBySettingAsync(0)
 * on a new Configuration.
 */
using System;
using System.Threading.Tasks;

namespace Compliance.Data
{
	public class Factory
	{
		public Factory()
		{
		}

		/// <summary>
		/// Clear the entire database
		/// </summary>
		/// <returns></returns>
		public static async Task FactoryReset()
		{
			// Delete database information
			await Device.DeleteAll();
			await EventLog.DeleteAll();
			await Database.Instance.DB.DeleteAllAsync<DeviceLinkConfig>();
			await Database.Instance.DB.DeleteAllAsync<ComplianceConfig>();
			await Database.Instance.DB.DeleteAllAsync<EnforcerConfig>();
			await new Configuration().DeleteItemBySettingAsync(0);
		}
	}
}
