/*
 * Requests a string of up to 32 bytes with command 0x02 through the StringResponseMessage base,
 * identifies it by setting id "SiteID", and logs the decoded Setting when a reply is accepted.
 */
namespace CommonComms
{
	public class Location : StringResponseMessage
	{
		public Location () : base()
		{
			Command = 0x02;
			Length = 32;
			MaxLength = 32;
		}

		public override string SettingUID 
		{
			get { return "SiteID";}
		}

		public override bool ProcessResponse ()
		{
			if (base.ProcessResponse()) 
			{
                ComplianceDebug.Log.Debug("Tapped Location: " + Setting, "ProcessResponse");

				return(true);
			}
			else
			{
				return(false);
			}
		}
	}
}
