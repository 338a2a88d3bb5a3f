/*
 * A device reached over Bluetooth LE, adding a PIN and connection id.
 */
namespace ComplianceInterfaces
{
    public interface IBLEDevice : IDevice
    {
        string PIN { get; set; }
        string ConnectionId { get; set; }
    }
}
