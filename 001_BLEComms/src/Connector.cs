/*
 * Tracks the BLE connection state for the app through one shared instance and tells subscribers
 * each time that state is assigned. Every assignment goes through the State setter, which logs the
 * new value and then raises ConnectionChanged. IsConnectedOrConnecting gives callers a quick check
 * that counts a busy connector as active.
 */
using System;
using System.Threading.Tasks;
using Compliance.Data;
using ComplianceDebug;
using Xamarin.Forms;


namespace BLEComms
{
    public class Connector : IScanResultHandler
    {
        private static Connector _instance;

        /// <summary>
        /// Built on first access and reused afterwards, so every caller shares the same state and
        /// subscriber list.
        /// </summary>
        public static Connector Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Connector();
                }
                return _instance;
            }
        }

        const int CONNECTION_TIMEOUT_SECONDS = 15;

        bool IsBusy { get; set; }

        BLEDevice _device;
        Scanner _scanner = new Scanner();
        IBLELink _link;
        private Connector()
        {
            // Runs while the object is still being built, so no handler can be attached yet and
            // this first Disconnected value reaches only the log.
            State = ConnectionState.Disconnected;
        }

        public event HandleConnectionChanged ConnectionChanged;

        /// <summary>
        /// False only when the state is Disconnected and IsBusy is false.
        /// </summary>
        public bool IsConnectedOrConnecting
        {
            get
            {
                if (IsBusy)
                {
                    return true;
                }
                else
                {
                    return (State != ConnectionState.Disconnected);
                }
            }
        }

        ConnectionState _state;

        ConnectionState State
        {
            get => _state;
            // Logs and raises the event on every assignment, even when the new value equals the
            // old one.
            set
            {
                _state = value;
                Log.Debug ("State: " + State.ToString (), "State");
                ConnectionChanged?.Invoke (_state);
            }
        }

        /// <summary>
        /// Drops the link, or stops a connect under way; nothing happens when already disconnected.
        /// </summary>
        public async Task CloseConnection()
        {
            if (State == ConnectionState.Disconnected)
            {
                return;
            }
            State = ConnectionState.Disconnecting;
            DoCloseConnection();
        }

        void DoCloseConnection()
        {
            _scanner.StopScan();
            IBLELink link = _link;
            _link = null;
            if (link != null)
            {
                link.Disconnected -= Link_Disconnected;
                link.Disconnect();
            }
            Communicator.Instance.ConnectChanged(null);
            _device = null;
            IsBusy = false;
            State = ConnectionState.Disconnected;
        }

        /// <summary>
        /// The device (a BLEDevice) is looked for by a scan first; once heard it is connected.
        /// </summary>
        public void OpenConnection (object device)
        {
            _device = (BLEDevice)device;
            IsBusy = true;
            State = ConnectionState.Scanning;
            _scanner.ScanNow(this);
        }

        /// <summary>
        /// A scan that ends without hearing the device fails the connect.
        /// </summary>
        public void ScanDone()
        {
            if (State == ConnectionState.Scanning)
            {
                State = ConnectionState.ScanFailed;
                DoCloseConnection();
            }
        }

        public void ScanResult(BLEDevice device)
        {
            if (State != ConnectionState.Scanning || device.ConnectionId != _device.ConnectionId)
            {
                return;
            }
            State = ConnectionState.Connecting;
            _scanner.StopScan();
            Connect(_device);
        }

        async void Connect(BLEDevice device)
        {
            IBLELink link = await DependencyService.Get<IBLERadio>().Connect(device.ConnectionId, TimeSpan.FromSeconds(CONNECTION_TIMEOUT_SECONDS));
            // A close while connecting has moved on from this device.
            if (State != ConnectionState.Connecting || _device != device)
            {
                link?.Disconnect();
                return;
            }
            if (link == null)
            {
                DoCloseConnection();
                return;
            }
            _link = link;
            _link.Disconnected += Link_Disconnected;
            Communicator.Instance.ConnectChanged(link);
            IsBusy = false;
            State = ConnectionState.Connected;
        }

        void Link_Disconnected()
        {
            Log.Debug("Link lost", "Link_Disconnected");
            DoCloseConnection();
        }

        public delegate void HandleConnectionChanged (ConnectionState state);
    }
}
