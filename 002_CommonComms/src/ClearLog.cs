/*
 * Command 41 message. GetBytes always frames it with an empty payload, so the Length of 1 does not
 * reach the wire.
 */
using ComplianceInterfaces;

namespace CommonComms
{
	public class ClearLog : CommsMessage
	{
		public ClearLog ()
		{
			Command = 41;
			Length = 1;
		}

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            return DoGetBytes(route, null, no_pin);
        }
    }
}
