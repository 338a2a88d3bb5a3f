/*
 * Enumerates three NFC coil selections, numbered explicitly from zero.
 */
using ComplianceInterfaces;
using CommonComms;
using ComplianceDebug;
namespace USBComms.Comms
{
	public enum NFCCoilOptions
	{
        Device = 0,
        Bottle = 1,
        Tag = 2
	}
}
