using System.Threading.Tasks;
using Compliance.Data;
using Compliance.Definition;

using Compliance;

namespace BLEComms
{
    public class Helper
    {
        public delegate void HandleConnectionStatusChanged(bool connected);
        public delegate void HandleStatusChanged(bool on);

        /// <summary>
        /// Defaults to true. No shown method reads or writes it yet.
        /// </summary>
        static bool _notify_disconnect = true;
        /// <summary>
        /// Body is empty, so the task completes at once and device and notify are ignored.
        /// </summary>
        public static async Task Disconnect(object device, bool notify = true)
        {
        }

        public static async Task Disconnect(bool notify = true)
        {
        }

        public static void SetPIN(object device)
        {
        }

        /// <summary>
        /// Null until a connect is in progress. Connect does not set it yet.
        /// </summary>
        static BLEDevice ConnectingDevice = null;
        public static async Task Connect(BLEDevice device)
        {
        }

        /// <summary>
        /// Starts false and is publicly settable. No shown code keeps it in step with
        /// ConnectedDevice.
        /// </summary>
        public static bool IsConnected { get; set; } = false;
        public static BLEDevice ConnectedDevice { get; set; }

        static Scanner Scanner = new Scanner();
        public static void ScanNow(object resultHandler)
        {
        }

        public static void StopScan()
        {
        }

        public static event HandleStatusChanged StatusChanged;

        public static void Start()
        {
        }

        /// <summary>
        /// Async void, so an exception thrown here could not be awaited by the caller.
        /// </summary>
        static async void Instance_ConnectionChanged(ConnectionState state)
        {
        }

        public static event HandleConnectionStatusChanged ConnectionStatusChanged;
    }
}
