/*
 * Keeps one shared link object that other code reaches through Instance, tracks whether the device
 * is connected, and offers events that raise replies and message timeouts to subscribers. Messages
 * may be queued either as ICommsMessage values or as plain objects. They go out one at a time,
 * each framed for BLE (with the PIN); the notified bytes are gathered into frames, and a frame with
 * the waiting message's command, or an error frame, is its reply. Any other frame is raised as
 * IncomingMessage, and a message with no reply in time as MessageTimeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommonComms;
using ComplianceDebug;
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

        /// <summary>
        /// Milliseconds to wait for a reply when the message has no IHasTimeout of its own.
        /// </summary>
        const int DefaultTimeout = 2000;

        object _lock = new object();
        IBLELink _link;
        List<ICommsMessage> _queue = new List<ICommsMessage>();

        /// <summary>
        /// The notified bytes not yet taken into a frame.
        /// </summary>
        byte[] _response_data = new byte[0];

        /// <summary>
        /// The message sent and not yet answered. _sent counts the sends and the replies, so the
        /// timer of a message that was answered cannot time out a later one.
        /// </summary>
        ICommsMessage _waiting;
        int _sent;
        Timer _timer;

        /// <summary>
        /// Only code inside this class can change the value, so callers read it but cannot set it.
        /// </summary>
        public bool IsConnected
        {
            get; private set;
        }

        /// <summary>
        /// svc is the new link (an IBLELink), or null when the link is gone. What was waiting or
        /// queued for the old link times out now, so it never goes out on, or times out on, the
        /// new one.
        /// </summary>
        public async void ConnectChanged(object svc)
        {
            var dropped = new List<ICommsMessage>();
            lock (_lock)
            {
                if (_link != null)
                {
                    _link.Notified -= HandleAsynchronousReply;
                }
                _link = svc as IBLELink;
                _response_data = new byte[0];
                if (_link != null)
                {
                    _link.Notified += HandleAsynchronousReply;
                }
                IsConnected = _link != null;
                if (_waiting != null)
                {
                    dropped.Add(_waiting);
                }
                dropped.AddRange(_queue);
                _queue.Clear();
                _waiting = null;
                // Stops the waiting message's timer.
                _sent++;
            }
            foreach (var m in dropped)
            {
                TimedOut(m);
            }
        }

        public void QueueMessage(object m)
        {
            QueueMessage((ICommsMessage)m);
        }

        public event HandleIncomingMessage IncomingMessage;
        public event HandleIncomingMessage MessageTimeout;

        /// <summary>
        /// Gathers the notified bytes into frames: STX (2), command, length, data, checksum. Bytes
        /// before an STX are dropped.
        /// </summary>
        private void HandleAsynchronousReply(byte[] data)
        {
            var frames = new List<byte[]>();
            lock (_lock)
            {
                var received = new List<byte>(_response_data);
                received.AddRange(data);
                while (true)
                {
                    int start = received.IndexOf((byte)2);
                    if (start < 0)
                    {
                        received.Clear();
                        break;
                    }
                    received.RemoveRange(0, start);
                    if (received.Count < 4 || received.Count < received[2] + 4)
                    {
                        break;
                    }
                    int size = received[2] + 4;
                    frames.Add(received.GetRange(0, size).ToArray());
                    received.RemoveRange(0, size);
                }
                _response_data = received.ToArray();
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
                if (_waiting != null && (frame[1] == (_waiting as CommsMessage).Command || frame[1] == CommsMessage.MSG_ERROR))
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
                else if (frame[1] == CommsMessage.MSG_ERROR)
                {
                    // The message has had its MessageFail; listeners such as the pairing screen
                    // get the error itself.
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
        /// while there is no link gets no reply and so times out.
        /// </summary>
        void SendNext()
        {
            ICommsMessage m;
            IBLELink link;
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
                link = _link;
            }

            link?.Write(m.GetBytes(CommsChannel.BLE, false));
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

            TimedOut(m);
            SendNext();
        }

        void TimedOut(ICommsMessage m)
        {
            Log.Debug("BLE message timeout, command " + (m as CommsMessage)?.Command);
            (m as CommsMessage)?.NotifyMessageFail("Timeout");
            MessageTimeout?.Invoke(m);
        }
    }
}
