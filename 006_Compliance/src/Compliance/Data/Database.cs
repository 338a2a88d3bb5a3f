using System;
using System.IO;
using System.Threading.Tasks;
using SQLite;
using ComplianceData;

namespace Compliance.Data
{
	/// <summary>
	/// The application's SQLite database, a file in the app data folder
	/// </summary>
	public class Database
	{
		private static Database _instance;

		public static Database Instance
		{
			get
			{
				if (_instance == null)
					_instance = new Database();
				return _instance;
			}
		}

		/// <summary>
		/// The database file, taken from the app data folder when the database is opened
		/// </summary>
		public string DatabasePath { get; private set; }

		public SQLiteAsyncConnection DB { get; private set; }

		public bool IsOpen { get; private set; }

		/// <summary>
		/// Open the database file and create any table that is missing
		/// </summary>
		/// <returns></returns>
		public async Task OpenDatabase()
		{
			try
			{
				DatabasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "compliance.db3");
				DB = new SQLiteAsyncConnection(DatabasePath);
				await DB.CreateTablesAsync(CreateFlags.None,
					typeof(Configuration), typeof(Password), typeof(Device), typeof(BLEDevice), typeof(EventLog), typeof(FileIndex),
					typeof(GasBottle), typeof(BottleGas), typeof(DeviceLinkConfig), typeof(ComplianceConfig), typeof(EnforcerConfig),
					typeof(EnforcerSetup), typeof(EnforcerCalibration), typeof(EnforcerPorts), typeof(UpgradeInfo));
				IsOpen = true;
			}
			catch (Exception e)
			{
				ComplianceDebug.Log.Error("Unable to open database " + DatabasePath, e);
				IsOpen = false;
			}
		}

		/// <summary>
		/// Copy the database file to a backup beside it, while no other database call runs
		/// </summary>
		/// <returns></returns>
		public Task BackupDatabase()
		{
			if (!IsOpen)
				return Task.CompletedTask;
			return DB.RunInTransactionAsync(c => File.Copy(DatabasePath, DatabasePath + ".bak", true));
		}
	}
}
