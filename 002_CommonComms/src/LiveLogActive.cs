/*
 * Carries a single on/off flag for command 0x26: a reply sets LogActive only when the first data
 * byte is exactly 1. When sending, GetBytes encodes the flag as a one-byte payload of 1 or 0.
 */
namespace CommonComms
{
	public class LiveLogActive : SendableCommsMessage
	{
		public LiveLogActive () : base()
		{
			Command = 0x26;

			Length = 1;
		}

		public bool LogActive { get; set; }

		public override bool ProcessResponse ()
		{
			if (base.ProcessResponse()) 
			{
				if (Length > 0)
				{
					LogActive = (Data[0] == 1);
				}
				return(true);
			}
			else
			{
				return(false);
			}
		}

		public override byte[] GetBytes (ComplianceInterfaces.CommsChannel route, bool no_pin = false)
		{
			if (Sending && !SendRaw)
			{
				Data = new byte[1];

				Data[0] = (LogActive ? (byte)1 : (byte)0);

				return(DoGetBytes(route, Data, no_pin));
			}
			else
			{
				return(base.GetBytes(route, no_pin));
			}
		}
	}
}
