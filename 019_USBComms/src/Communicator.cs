/*
 * The message queue to the dock over the USB serial link (ISerialComms, from DependencyService).
 * Messages go out one at a time, each framed for USB; the bytes that come back are gathered into
 * frames, and a frame with the waiting message's command, or an error frame, is its reply. Any
 * other frame is raised as IncomingMessage, and a message with no reply in time as MessageTimeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommonComms;
using ComplianceDebug;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace USBComms
{
    public class Communicator : IDeviceCommunicator
    {
        private static Communicator _instance;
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

        /// <summary>
        /// Milliseconds to wait for a reply when the message has no IHasTimeout of its own.
        /// </summary>
        const int DefaultTimeout = 500;

        object _lock = new object();
        ISerialComms _serial;
        List<ICommsMessage> _queue = new List<ICommsMessage>();
        List<byte> _received = new List<byte>();

        /// <summary>
        /// The message sent and not yet answered. _sent counts the sends and the replies, so the
        /// timer of a message that was answered cannot time out a later one.
        /// </summary>
        ICommsMessage _waiting;
        int _sent;
        Timer _timer;

        private Communicator()
        {
            _serial = DependencyService.Get<ISerialComms>();
            if (_serial != null)
            {
                _serial.CommBytesReceived += Serial_CommBytesReceived;
                _serial.Arrived += Serial_Arrived;
                if (_serial.IsOpen)
                {
                    Serial_Arrived();
                }
            }
        }

        public bool IsConnected
        {
            get { return _serial != null && _serial.IsOpen; }
        }

        /// <summary>
        /// Learnt from the device type reply: the dock's family code (0x80) is the low byte of the
        /// word, so it comes first unless the dock sends the high byte first.
        /// </summary>
        public bool IsBigEndian { get; private set; }

        /// <summary>
        /// The firmware version the dock reports when the link opens; 0 until it answers.
        /// </summary>
        public double EnforcerVersion { get; private set; }

        public event HandleIncomingMessage IncomingMessage;
        public event HandleIncomingMessage MessageTimeout;

        /// <summary>
        /// Each time the link opens the dock is asked for its byte order and firmware version.
        /// </summary>
        void Serial_Arrived()
        {
            var type = new DeviceType();
            type.MessageResponse += DeviceType_MessageResponse;
            QueueMessage(type);

            var version = new VersionNumbers();
            version.MessageResponse += Version_MessageResponse;
            QueueMessage(version);
        }

        void DeviceType_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= DeviceType_MessageResponse;
            IsBigEndian = ((m as DeviceType).Device & 0xFF) != 0x80;
            Log.Debug("Enforcer big endian: " + IsBigEndian);
        }

        void Version_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Version_MessageResponse;
            EnforcerVersion = (m as VersionNumbers).FirmwareVersion;
            Log.Debug("Enforcer firmware: " + EnforcerVersion);
        }

        public void QueueMessage(ICommsMessage m)
        {
            lock (_lock)
            {
                _queue.Add(m);
            }
            SendNext();
        }

        /// <summary>
        /// Sends the first queued message unless one is still waiting for its reply. A message sent
        /// while the link is closed gets no reply and so times out.
        /// </summary>
        void SendNext()
        {
            ICommsMessage m;
            lock (_lock)
            {
                if (_waiting != null || _queue.Count == 0)
                {
                    return;
                }
                m = _waiting = _queue[0];
                _queue.RemoveAt(0);
                _sent++;
                _timer?.Dispose();
                _timer = new Timer(Timer_Elapsed, _sent, (m as IHasTimeout)?.Timeout ?? DefaultTimeout, Timeout.Infinite);
            }

            // USB frames carry no PIN: DoGetBytes fills one in only for BLE and NFC, and
            // DeviceType leaves it out for USB as well.
            _serial?.Send(m.GetBytes(CommsChannel.USB, true));
        }

        void Timer_Elapsed(object sent)
        {
            ICommsMessage m;
            lock (_lock)
            {
                if (_waiting == null || (int)sent != _sent)
                {
                    return;
                }
                m = _waiting;
                _waiting = null;
            }

            Log.Debug("USB message timeout, command " + (m as CommsMessage)?.Command);
            (m as CommsMessage)?.NotifyMessageFail("Timeout");
            MessageTimeout?.Invoke(m);
            SendNext();
        }

        /// <summary>
        /// Gathers the bytes into frames: STX (2), command, length, data, checksum. Bytes before an
        /// STX are dropped.
        /// </summary>
        void Serial_CommBytesReceived(byte[] b)
        {
            var frames = new List<byte[]>();
            lock (_lock)
            {
                _received.AddRange(b);
                while (true)
                {
                    int start = _received.IndexOf((byte)2);
                    if (start < 0)
                    {
                        _received.Clear();
                        break;
                    }
                    _received.RemoveRange(0, start);
                    if (_received.Count < 4 || _received.Count < _received[2] + 4)
                    {
                        break;
                    }
                    int size = _received[2] + 4;
                    frames.Add(_received.GetRange(0, size).ToArray());
                    _received.RemoveRange(0, size);
                }
            }

            foreach (var frame in frames)
            {
                HandleFrame(frame);
            }
        }

        /// <summary>
        /// The waiting message stays in place while its reply is handled, so messages queued by its
        /// handlers wait behind its follow-up messages.
        /// </summary>
        void HandleFrame(byte[] frame)
        {
            ICommsMessage m = null;
            lock (_lock)
            {
                if (_waiting != null && (frame[1] == (_waiting as CommsMessage).Command || frame[1] == CommandNumber.MSG_ERROR))
                {
                    m = _waiting;
                    // Stops its timer.
                    _sent++;
                }
            }

            if (m == null)
            {
                var incoming = Factory.CreateMessage(frame);
                if (incoming != null)
                {
                    IncomingMessage?.Invoke(incoming);
                }
                return;
            }

            try
            {
                if (m.SetResponse(frame))
                {
                    lock (_lock)
                    {
                        _queue.InsertRange(0, m.FollowUpMessages);
                    }
                }
                else if (frame[1] == CommandNumber.MSG_ERROR)
                {
                    // The message has had its MessageFail; listeners such as the upgrader get the
                    // error itself.
                    var error = Factory.CreateMessage(frame);
                    if (error != null)
                    {
                        IncomingMessage?.Invoke(error);
                    }
                }
            }
            finally
            {
                lock (_lock)
                {
                    _waiting = null;
                }
                SendNext();
            }
        }
    }
}
