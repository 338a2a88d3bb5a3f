using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using ComplianceInterfaces;

namespace Compliance.Data
{
	/// <summary>
	/// Database record for the files in the application directory
	/// Easier to keep track of them than to copy the file on startup
	/// </summary>
	public class FileIndex : IFileIndex 
	{
		private int _DeviceType;
		private string _Name;
		private string _Description;
		private bool _UseForCompliance;
		private string _FullPath;

		/// <summary>
		/// Constructor
		/// </summary>
		public FileIndex() 
		{
			// An ID of 0 marks a record not yet stored, so Save inserts it and the auto-increment
			// key assigns the ID.
			ID = 0;
		}

		/// <summary>
		/// Save a record
		/// </summary>
		/// <returns></returns>
		public async Task Save()
		{
			// Updating needs the ID the database assigned; a record built by hand with a nonzero
			// ID that is not stored is updated, not inserted.
			if (ID != 0)
				await Database.Instance.DB.UpdateAsync(this);
			else
				await Database.Instance.DB.InsertAsync(this);

		}

		/// <summary>
		/// Delete all records
		/// </summary>
		/// <returns></returns>
		public static async Task DeleteAll()
		{
			await Database.Instance.DB.Table<FileIndex>().DeleteAsync(f => true);
		}

		/// <summary>
		/// Delete a record by ID
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public static async Task Delete(int id)
		{
			await Database.Instance.DB.Table<FileIndex>().DeleteAsync(f => f.ID == id);
		}

		/// <summary>
		/// Get all files
		/// </summary>
		/// <param name="device_type"></param>
		/// <returns></returns>
		public static async Task<List<FileIndex>> GetFiles(int device_type)
		{
			var records = await Database.Instance.DB.Table<FileIndex>().Where(f => f.DeviceType == device_type).ToListAsync();
			return records;
		}

		/// <summary>
		/// Get file by name
		/// </summary>
		/// <param name="device_type"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static async Task<List<FileIndex>> GetFiles(int device_type, string name)
		{
			// Names are not unique per device type, so this returns a list that may hold several
			// matching records or none.
			var records = await Database.Instance.DB.Table<FileIndex>().Where(f => f.DeviceType == device_type && f.Name == name).ToListAsync();
			return records;
		}

		/// <summary>
		/// Get all files for a particular compliance use
		/// </summary>
		/// <param name="device_type"></param>
		/// <param name="use_compliance"></param>
		/// <returns></returns>
		public static async Task<List<FileIndex>> GetFiles(int device_type, bool use_compliance)
		{
			var records = await Database.Instance.DB.Table<FileIndex>().Where(f => f.DeviceType == device_type && f.UseForCompliance == use_compliance).ToListAsync();
			return records;
		}

		/// <summary>
		/// Count files for device type and compliance use
		/// </summary>
		/// <param name="device_type"></param>
		/// <param name="use_compliance"></param>
		/// <returns></returns>
		public static async Task<int> CountFiles(int device_type, bool use_compliance)
		{
			// Counts only files of the given device type whose compliance flag equals the value
			// passed, so files with the other setting are not included.
			var count = await Database.Instance.DB.Table<FileIndex>().CountAsync(f => f.DeviceType == device_type && f.UseForCompliance == use_compliance);
			return count;
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		public int DeviceType { get => _DeviceType; set => _DeviceType = value; }
		public string Name { get => _Name; set => _Name = value; }
		public string Description { get => _Description; set => _Description = value; }
		public bool UseForCompliance { get => _UseForCompliance; set => _UseForCompliance = value; }
		public string FullPath { get => _FullPath; set => _FullPath = value; }

		/// <summary>
		/// This is only for display and is not stored as a column.
		/// </summary>
		[Ignore]
		public string UseForComplianceString
		{
			get
			{
				if (UseForCompliance)
					return Language.ResX.AppResources.UseForCompliance;
				// Files not used for compliance show an empty label instead of a negative one.
				return "";
			}
		}
	}
}
