/*
 * Flat log records for Dockster.SendLog: RemoteLogNoGPS holds string fields, and RemoteLog adds a
 * two-element GPS array.
 */
namespace ComplianceCloud
{
	public class RemoteLog : RemoteLogNoGPS
	{
		// GPS along device, serial, ch_count and so on
		public RemoteLog()
		{
			// GPS starts as two zeros rather than null, so Dockster's null and default filtering
			// still sends it.
			GPS = new double[2];
		}

		public double[] GPS { get; set; }
	}

	public class RemoteLogNoGPS
	{
		public RemoteLogNoGPS()
		{

		}
		/// <summary>
		/// These lowercase names become the JSON keys unchanged, and strings left unset are dropped
		/// by SendLog's null filtering.
		/// </summary>
		public string device { get; set; }
		public string serial { get; set; }
		public string ch_count { get; set; }
		public string ch1 { get; set; }
		public string ch2 { get; set; }
		public string ch3 { get; set; }
		public string ch4 { get; set; }
		public string ch5 { get; set; }
		public string ch6 { get; set; }
		public string ch7 { get; set; }
		public string ch8 { get; set; }
		public string ch1alarm { get; set; }
		public string ch2alarm { get; set; }
		public string ch3alarm { get; set; }
		public string ch4alarm { get; set; }
		public string ch5alarm { get; set; }
		public string ch6alarm { get; set; }
		public string ch7alarm { get; set; }
		public string ch8alarm { get; set; }
		public string stat { get; set; }
		public string bat { get; set; }
		public string D { get; set; }
	}
}
