using System.Threading.Tasks;
using Compliance.Data;
using Xamarin.Forms;

using Compliance;

namespace BLEComms
{
    public class Helper
    {
        public delegate void HandleConnectionStatusChanged(bool connected);
        public delegate void HandleStatusChanged(bool on);

        static Helper()
        {
            Connector.Instance.ConnectionChanged += Instance_ConnectionChanged;
        }

        /// <summary>
        /// Defaults to true; a Disconnect with notify false drops the link without raising
        /// ConnectionStatusChanged.
        /// </summary>
        static bool _notify_disconnect = true;
        /// <summary>
        /// Disconnects only when device (a BLEDevice) is the one connected or being connected.
        /// </summary>
        public static async Task Disconnect(object device, bool notify = true)
        {
            BLEDevice d = ConnectedDevice ?? ConnectingDevice;
            if (d != null && d.ConnectionId == ((BLEDevice)device).ConnectionId)
            {
                await Disconnect(notify);
            }
        }

        public static async Task Disconnect(bool notify = true)
        {
            _notify_disconnect = notify;
            await Connector.Instance.CloseConnection();
            _notify_disconnect = true;
        }

        /// <summary>
        /// The device's PIN (a BLEDevice's, in digits) goes into every BLE frame from now on.
        /// </summary>
        public static void SetPIN(object device)
        {
            uint pin;
            uint.TryParse(((BLEDevice)device).PIN, out pin);
            CommonComms.Globals.CurrentDeviceBLEPIN = pin;
        }

        /// <summary>
        /// Null until a connect is in progress, and again once it has ended.
        /// </summary>
        static BLEDevice ConnectingDevice = null;
        /// <summary>
        /// Any link up or under way is dropped first, without notice, so the screen waiting for
        /// this connect is not told of a disconnect.
        /// </summary>
        public static async Task Connect(BLEDevice device)
        {
            if (Connector.Instance.IsConnectedOrConnecting)
            {
                await Disconnect(false);
            }
            ConnectingDevice = device;
            SetPIN(device);
            Connector.Instance.OpenConnection(device);
        }

        /// <summary>
        /// Starts false; kept in step with ConnectedDevice by the connector's state changes.
        /// </summary>
        public static bool IsConnected { get; set; } = false;
        public static BLEDevice ConnectedDevice { get; set; }

        static Scanner Scanner = new Scanner();
        public static void ScanNow(object resultHandler)
        {
            Scanner.ScanNow(resultHandler);
        }

        public static void StopScan()
        {
            Scanner.StopScan();
        }

        public static event HandleStatusChanged StatusChanged;

        /// <summary>
        /// Follows the radio switching on and off, and raises StatusChanged at once with its
        /// state (false without a radio).
        /// </summary>
        public static void Start()
        {
            IBLERadio radio = DependencyService.Get<IBLERadio>();
            if (radio != null)
            {
                radio.StatusChanged -= Radio_StatusChanged;
                radio.StatusChanged += Radio_StatusChanged;
            }
            StatusChanged?.Invoke(radio != null && radio.IsOn);
        }

        static void Radio_StatusChanged(bool on)
        {
            StatusChanged?.Invoke(on);
        }

        /// <summary>
        /// Async void, so an exception thrown here could not be awaited by the caller. Connected
        /// makes the device being connected the connected one; Disconnected (also a failed
        /// connect) clears both.
        /// </summary>
        static async void Instance_ConnectionChanged(ConnectionState state)
        {
            if (state == ConnectionState.Connected)
            {
                ConnectedDevice = ConnectingDevice;
                ConnectingDevice = null;
                IsConnected = true;
                ConnectionStatusChanged?.Invoke(true);
            }
            else if (state == ConnectionState.Disconnected)
            {
                ConnectedDevice = null;
                ConnectingDevice = null;
                IsConnected = false;
                if (_notify_disconnect)
                {
                    ConnectionStatusChanged?.Invoke(false);
                }
            }
        }

        public static event HandleConnectionStatusChanged ConnectionStatusChanged;
    }
}
