using System;
using System.Threading.Tasks;
using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// Pump currents and vacuums measured by the Enforcer diagnostics, one record for each run
	/// </summary>
	public class EnforcerCalibration
	{
		/// <summary>
		/// Load the latest calibration, or a new one when none is stored
		/// </summary>
		/// <returns></returns>
		public static async Task<EnforcerCalibration> Load()
		{
			var calibration = await Database.Instance.DB.Table<EnforcerCalibration>().OrderByDescending(f => f.Timestamp).FirstOrDefaultAsync();
			if (calibration == null)
				calibration = new EnforcerCalibration();
			return calibration;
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
		public DateTime Timestamp { get; set; }
		public double ZeroVacuumKPA { get; set; }
		public double Blocked100VacuumKPA { get; set; }
		public double Blocked50VacuumKPA { get; set; }
		public int FreshAir100Current { get; set; }
		public int FreshAir50Current { get; set; }
		public int Blocked100Current { get; set; }
		public int Blocked50Current { get; set; }
		public int StallAlarm100 { get; set; }
		public int StallAlarm50 { get; set; }
	}
}
