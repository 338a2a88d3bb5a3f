/*
 * The phone's Bluetooth LE radio as the link uses it: whether it is on, a scan that reports each
 * advertisement heard, and a link to one peripheral that takes writes and passes on its
 * notifications. The platform registers it with DependencyService.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BLEComms
{
    public interface IBLERadio
    {
        bool IsOn { get; }

        /// <summary>
        /// Raised when the radio is switched on or off.
        /// </summary>
        event Helper.HandleStatusChanged StatusChanged;

        /// <summary>
        /// Reports each advertisement heard until the time is up or cancel is set.
        /// </summary>
        Task Scan(Action<BLEAdvertisement> found, TimeSpan time, CancellationToken cancel);

        /// <summary>
        /// The link to the peripheral with this id, or null when it does not answer in time.
        /// </summary>
        Task<IBLELink> Connect(string id, TimeSpan timeout);
    }

    /// <summary>
    /// One advertisement: the peripheral's id, its name and its maker data.
    /// </summary>
    public class BLEAdvertisement
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public byte[] ManufacturerData { get; set; }
    }

    public interface IBLELink
    {
        void Write(byte[] data);

        event Action<byte[]> Notified;

        /// <summary>
        /// Raised when the link drops without Disconnect.
        /// </summary>
        event Action Disconnected;

        void Disconnect();
    }
}
