/*
 * Reads the lid state. Bit 0 of the first reply byte sets Lid, and an empty reply fails parsing
 * and leaves Lid unchanged.
 */
using CommonComms;
using ComplianceData;
using ComplianceInterfaces;

namespace USBComms.Comms
{
	public class LidStatus : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
	{
		public LidStatus() : base()
		{
			Command = CommandNumber.LID;
		}
	
		public bool Lid { get; set; }

		public override bool ProcessResponse()
		{
			if (base.ProcessResponse() && Length > 0)
			{
                Lid = (Data[0] & 1) == 1;
                return true;
			}
			return false;
		}
	}
}
