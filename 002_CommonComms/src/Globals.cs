using Language.ResX;

namespace CommonComms
{
	// Any globals required across devices will go here.

	public class Globals
	{
		public Globals ()
		{
		}

		/// <summary>
		/// These static values are shared by every device instance in the process.
		/// </summary>
		public static uint CurrentDeviceBLEPIN { get; set; }

		public static int CurrentNFCPIN { get; set; }

		public static bool EnforceNFCPin { get; set; }
	}
}
