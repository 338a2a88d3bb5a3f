// Stand-in for the compliance cloud server's records: the sites, readers and units it keeps, and each request it got.
using System;

namespace CloudServer
{
	public class Site
	{
		public string SiteUID { get; set; }
		public string SiteName { get; set; }
		public string CompanyName { get; set; }
	}

	/// <summary>
	/// A registered phone (reader) with what its last registration and its last ping said.
	/// </summary>
	public class Reader
	{
		public string UID { get; set; }
		public string SiteUID { get; set; }
		public int ModeID { get; set; }
		public string Location { get; set; }
		public string AlertEmail { get; set; }
		public string AlertSMS { get; set; }
		public string RealTimeURL { get; set; }
		public string EnforcerSerialNumber { get; set; }
		public string EMail { get; set; }
		public string Phone { get; set; }
		public DateTime Registered { get; set; }
		public DateTime? LastPing { get; set; }
		public bool OnBattery { get; set; }
		public DateTime GasExpireDate { get; set; }
	}

	/// <summary>
	/// A detector as its last unit ping described it.
	/// </summary>
	public class Unit
	{
		public string UnitUID { get; set; }
		public string ReaderUID { get; set; }
		public int DeviceType { get; set; }
		public int DeviceModel { get; set; }
		public string SerialNumber { get; set; }
		public string User { get; set; }
		public bool InCompliance { get; set; }
		public bool InAlarm { get; set; }
		public DateTime LastPing { get; set; }
	}

	/// <summary>
	/// One request as received and answered; HashOk is null where there was no hash to check.
	/// </summary>
	public class Request
	{
		public DateTime Time { get; set; }
		public string Method { get; set; }
		public string Path { get; set; }
		public string Route { get; set; }
		public string Body { get; set; }
		public bool? HashOk { get; set; }
		public int Status { get; set; }
		public string Reply { get; set; }
	}
}
