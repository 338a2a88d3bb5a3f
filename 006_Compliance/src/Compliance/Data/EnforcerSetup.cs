using System;
using System.Threading.Tasks;
using SQLite;

namespace Compliance.Data
{
	/// <summary>
	/// The Enforcer's settings and diagnostic limits
	/// </summary>
	public class EnforcerSetup
	{
		/// <summary>
		/// Load the stored setup, or a new one when none is stored
		/// </summary>
		/// <returns></returns>
		public static async Task<EnforcerSetup> Load()
		{
			var setup = await Database.Instance.DB.Table<EnforcerSetup>().FirstOrDefaultAsync();
			if (setup == null)
				setup = new EnforcerSetup();
			return setup;
		}

		/// <summary>
		/// Save the setup, one row that overlapping saves replace, and use it from now on
		/// </summary>
		/// <returns></returns>
		public async Task Save()
		{
			if (ID == 0)
				ID = 1;
			ComplianceData.Globals.EnforcerSetup = this;
			await Database.Instance.DB.InsertOrReplaceAsync(this);
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }

		// Station settings
		public int PumpSpeed { get; set; }
		public bool AutoCalIfBumpFails { get; set; }
		public int FinalFlushTime { get; set; }
		public bool FreshAirPressureSensorFitted { get; set; }
		public int FreshAirPressureWarning { get; set; }
		public bool Inlet1PressureSensorFitted { get; set; }
		public bool Inlet2PressureSensorFitted { get; set; }
		public bool Inlet3PressureSensorFitted { get; set; }
		public bool Inlet4PressureSensorFitted { get; set; }

		// Alarm monitor limits
		public int MinimumLightIntensity { get; set; }
		public int MinimumLightPulses { get; set; }
		public int Frequency0_Min { get; set; }
		public int Frequency0_Max { get; set; }
		public int Frequency1_Min { get; set; }
		public int Frequency1_Max { get; set; }
		public int MinimumFreq0Amplitude { get; set; }
		public int MinimumFreq1Amplitude { get; set; }

		// Diagnostic limits
		public int VacuumMeasureDelay { get; set; }
		public int CurrentLimit { get; set; }
		public double VacuumLimitKPA { get; set; }
		public double MinimumZeroVacuumKPA { get; set; }
		public double MaximumZeroVacuumKPA { get; set; }
		public double MinimumClosedVacuumKPA { get; set; }
		public double MaximumClosedVacuumKPA { get; set; }
		public int LowPumpSpeed { get; set; }
		public int HighPumpSpeed { get; set; }
		public int MaximumZeroSpeedVoltage { get; set; }
		public int MaximumStalled50PumpSpeedVolt { get; set; }
		public int MaximumStalled100PumpSpeedVolt { get; set; }
		public int MaximumOpen100PumpSpeedVolt { get; set; }
	}
}
