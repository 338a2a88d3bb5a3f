using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Table of the Enforcer's gas ports and the bottle on each
	/// </summary>
	public class EnforcerPorts
	{
		/// <summary>
		/// Load all ports
		/// </summary>
		/// <returns></returns>
		public static async Task<List<EnforcerPorts>> Load()
		{
			return await Database.Instance.DB.Table<EnforcerPorts>().OrderBy(f => f.Port).ToListAsync();
		}

		/// <summary>
		/// Load the port a bottle is on, or null
		/// </summary>
		/// <param name="bottle_id"></param>
		/// <returns></returns>
		public static async Task<EnforcerPorts> LoadForBottle(int bottle_id)
		{
			return await Database.Instance.DB.Table<EnforcerPorts>().Where(f => f.GasBottleID == bottle_id).FirstOrDefaultAsync();
		}

		/// <summary>
		/// Save a record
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
		public int Port { get; set; }
		public int GasBottleID { get; set; }
	}
}
