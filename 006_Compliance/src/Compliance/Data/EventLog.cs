using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using SQLite;
using ComplianceInterfaces;
using System.Linq;
using ComplianceCloud;
using ComplianceData;

namespace Compliance.Data
{
	/// <summary>
	/// Table for storing event records
	/// </summary>
	public class EventLog : IEventLog
	{
		private int _DetailColumn;
		private int _DeviceID;
		private uint _TimeStamp;
		private string _Event;
		private string _ColumnDetail;
		private string _Detail;
		public int _Source;

		/// <summary>
		/// Contructor
		/// </summary>
		public EventLog()
		{
			DetailColumn = 0;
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
			return;
		}

		/// <summary>
		/// Delete all records
		/// </summary>
		/// <returns></returns>
		public static async Task DeleteAll()
		{
			await Database.Instance.DB.Table<EventLog>().DeleteAsync(f => true);
		}

		/// <summary>
		/// Delete older than a certain date
		/// </summary>
		/// <param name="cut_off_date"></param>
		/// <returns></returns>
		public static async Task DeleteOlder(DateTime cut_off_date)
		{
			uint timestamp = cut_off_date.ToTimeStamp();
			await Database.Instance.DB.Table<EventLog>().DeleteAsync(f => f.TimeStamp < timestamp);
		}

		/// <summary>
		/// Delete the oldest records if there are more than 100 for a device
		/// </summary>
		/// <returns></returns>
		public static async Task DeleteExcess(IDevice device)
		{
			int device_id = await Device.GetDeviceID(device);
			var records = await Database.Instance.DB.Table<EventLog>().Where(f => f.DeviceID == device_id).OrderBy(f => f.TimeStamp).ToListAsync();
			int count = records.Count;
			// Keeps the newest 100 records for the device. Records are sorted oldest first, so
			// deleting from index 0 while count is over 100 drops the oldest; with 130 records,
			// indexes 0 to 29 are deleted.
			for (int i = 0; count > 100; i++, count--)
			{
				var record = records[i];
				// Each excess record is deleted with its own statement, so a failure partway
				// leaves some of the excess still stored.
				await Database.Instance.DB.Table<EventLog>().DeleteAsync(f => f.ID == record.ID);
			}
		}

		/// <summary>
		/// Add an event, using a log object
		/// </summary>
		/// <param name="device"></param>
		/// <param name="log"></param>
		/// <param name="delete_excess"></param>
		/// <returns></returns>
		public static async Task AddEvent(IDevice device, EventLog log, bool delete_excess = true)
		{
			// find the device, and save the event
			int device_id = await Device.GetDeviceID(device);
			// The event is skipped when the device already has one with the same time stamp, event
			// and detail, so repeated reads of the same history add nothing, are not posted again
			// and do not trim.
			int count = await Database.Instance.DB.Table<EventLog>().CountAsync(f => f.DeviceID == device_id && f.TimeStamp == log.TimeStamp && f.Event == log.Event && f.Detail == log.Detail);
			if (count == 0)
			{
				// The device ID from the lookup replaces whatever the caller set on the log
				// object.
				log.DeviceID = device_id;
				// A log object with a nonzero ID is updated rather than inserted.
				await log.Save();

				// Send the log to the server
				PostEvent(device, log);

				// Trimming runs after the insert, so the new record counts toward the 100 limit
				// and could itself be removed if its time stamp is older than the rest.
				if (delete_excess)
					await EventLog.DeleteExcess(device);
			}
		}

		/// <summary>
		/// Add an event, based on parameters
		/// </summary>
		/// <param name="device"></param>
		/// <param name="timestamp"></param>
		/// <param name="evt"></param>
		/// <param name="detail"></param>
		/// <param name="source"></param>
		/// <param name="delete_excess"></param>
		/// <returns></returns>
		public static async Task AddEvent(IDevice device, uint timestamp, string evt, string detail, int source, bool delete_excess = true)
		{
			// find the device, and save the event
			int device_id = await Device.GetDeviceID(device);
			int count = await Database.Instance.DB.Table<EventLog>().CountAsync(f => f.DeviceID == device_id && f.TimeStamp == timestamp && f.Event == evt && f.Detail == detail);
			if (count == 0)
			{
				EventLog log = new EventLog();
				log.Source = source;
				log.Event = evt;
				log.Detail = detail;
				log.DeviceID = device_id;
				log.TimeStamp = timestamp;

				await log.Save();

				// Send the log to the server
				PostEvent(device, log);

				if (delete_excess)
					await EventLog.DeleteExcess(device);
			}
		}

		/// <summary>
		/// Post an event log to the cloud server
		/// </summary>
		/// <param name="device"></param>
		/// <param name="log"></param>
		private static void PostEvent(IDevice device, EventLog log)
		{
			// Nothing is sent when no configuration is loaded or cloud use is off.
			if (ComplianceData.Globals.Config != null && ComplianceData.Globals.Config.UseCloud)
			{
				var request = new EventLogData();
				request.DeviceType = device.DeviceType;
				request.DeviceModel = device.DeviceModel;
				request.ReaderUID = ComplianceData.Globals.Config.DeviceUID;
				request.SerialNumber = device.SerialNumber;
				request.Detail = log.Detail;
				request.Event = log.Event;
				request.TimeStamp = log.TimeStamp;

				// The hash is added after every field is filled in, so changing any field
				// afterwards would make it not match the sent data.
				request.AddHash();

				var comm = new Communicator();
				// Any send failure is swallowed so that saving an event never fails because of the
				// network, and the response is not checked.
				try
				{
					var response = comm.Send<EventLogResponse>("/Units/EventLog", request);
				}
				catch(Exception ) { }
			}
		}

		/// <summary>
		/// Get the log records for a device
		/// </summary>
		/// <param name="device_id"></param>
		/// <returns></returns>
		public static async Task<List<EventLog>> GetEvents(int device_id)
		{
			var records = await Database.Instance.DB.Table<EventLog>().Where(f => f.DeviceID == device_id).OrderBy(f => f.TimeStamp).ToListAsync();
			return records;
		}

		/// <summary>
		/// Get the most recent event for a device
		/// </summary>
		/// <param name="device"></param>
		/// <returns></returns>
		public static async Task<EventLog> GetLastDeviceEvent(IDevice device)
		{
			int device_id = await Device.GetDeviceID(device);
			// Only events with Source 1 count; events from other sources are ignored even when
			// newer.
			var record = await Database.Instance.DB.Table<EventLog>().Where(f => f.DeviceID == device_id && f.Source == 1).OrderByDescending(g => g.TimeStamp).FirstOrDefaultAsync();
			return record;
		}

		[PrimaryKey, AutoIncrement]
		public int ID { get; set; }
		/// <summary>
		/// Stored as 0 by the constructor when not set.
		/// </summary>
		public int DetailColumn { get => _DetailColumn; set => _DetailColumn = value; }
		public int DeviceID { get => _DeviceID; set => _DeviceID = value; }
		public uint TimeStamp { get => _TimeStamp; set => _TimeStamp = value; }
		[Ignore]
		public DateTime Date 
		{
			// Derived from TimeStamp each time it is read and not stored as a column.
			get { return TimeStamp.TimeStampToDateTime(); }
		}
		public string Event { get => _Event; set => _Event = value; }
		public string ColumnDetail { get => _ColumnDetail; set => _ColumnDetail = value; }
		public string Detail { get => _Detail; set => _Detail = value; }
		public int Source { get => _Source; set => _Source = value; }
	}
}
