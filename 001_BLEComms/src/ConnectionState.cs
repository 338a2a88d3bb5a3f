/*
 * Lists link states; Helper reacts only to Connected and Disconnected.
 */
namespace BLEComms
{
    public enum ConnectionState
    {
        Disconnected = 0,
        Disconnecting = 1,
        Connecting = 2,
        Connected = 3,
        Scanning = 4,
        ScanFailed = 5,
    }
}
