/*
 * Tracks the BLE connection state for the app through one shared instance and tells subscribers
 * each time that state is assigned. Every assignment goes through the State setter, which logs the
 * new value and then raises ConnectionChanged. IsConnectedOrConnecting gives callers a quick check
 * that counts a busy connector as active.
 */
using System.Threading.Tasks;
using Compliance.Data;
using ComplianceDebug;


namespace BLEComms
{
    public class Connector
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

        private string m_connectionState;

        bool IsBusy { get; set; }

        BLEDevice _device;
        private Connector()
        {
            // Runs while the object is still being built, so no handler can be attached yet and
            // this first Disconnected value reaches only the log.
            State = ConnectionState.Disconnected;
        }

        public event HandleConnectionChanged ConnectionChanged;

        /// <summary>
        /// Compares the stored string with the enum name, so with m_connectionState set to
        /// "Disconnected" and IsBusy false the result is false.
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
                    return (m_connectionState != ConnectionState.Disconnected.ToString ());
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

        public async Task CloseConnection()
        {
        }

        void DoCloseConnection()
        {
        }

        public void OpenConnection (object device)
        {
        }

        public void ScanDone()
        {
        }

        public void ScanResult(BLEDevice device)
        {
        }

        public delegate void HandleConnectionChanged (ConnectionState state);
    }
}
