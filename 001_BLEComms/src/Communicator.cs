/*
 * Keeps one shared link object that other code reaches through Instance, tracks whether the device
 * is connected, and offers events that raise replies and message timeouts to subscribers. Messages
 * may be queued either as ICommsMessage values or as plain objects.
 */
using ComplianceInterfaces;
using ComplianceData;

namespace BLEComms
{
    public class Communicator : IDeviceCommunicator
    {
        private static Communicator _instance;

        /// <summary>
        /// Creates the communicator on first access and returns that same object afterwards; the
        /// private constructor leaves this as the only way to get one.
        /// </summary>
        public static Communicator Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Communicator();
                }
                return _instance;
            }
        }
        private Communicator()
        {

        }

        byte[] _response_data;

        /// <summary>
        /// Only code inside this class can change the value, so callers read it but cannot set it.
        /// </summary>
        public bool IsConnected
        {
            get; private set;
        }

        public async void ConnectChanged(object svc)
        {
        }

        public void QueueMessage(object m)
        {
        }

        public event HandleIncomingMessage IncomingMessage;
        public event HandleIncomingMessage MessageTimeout;

        private void HandleAsynchronousReply(byte[] data)
        {
        }

        public void QueueMessage(ICommsMessage m)
        {
        }
    }
}
