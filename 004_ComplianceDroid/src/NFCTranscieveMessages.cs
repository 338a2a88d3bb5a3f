using System;
using System.Collections.Generic;
using Android.Nfc.Tech;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;

namespace Compliance.Droid
{
    /// <summary>
    /// Sends a batch of device messages through the tag's mailbox, one mailbox exchange
    /// (NFCTranscieve) each, and hands every reply to its message. The follow-up messages a reply
    /// adds are sent straight after it. Ends with (messages, "") when all are done,
    /// (message, "MessageFail") when a reply is refused, or (null, error text) when the exchange
    /// fails.
    /// </summary>
    public class NFCTranscieveMessages : NFCActionRequest
    {
        List<ICommsMessage> _messages;
        public bool DebugTxRx { get; set; }

        public NFCTranscieveMessages(List<ICommsMessage> messages, bool debugtxrx)
        {
            _messages = messages;
            DebugTxRx = debugtxrx;
        }

        public override void DoAction(NFCTagReaderSession session, IsoDep tag)
        {
            DoAction(transfer => transfer.DoAction(session, tag));
        }

        public override void DoAction(NFCTagReaderSession session, NfcV tag)
        {
            DoAction(transfer => transfer.DoAction(session, tag));
        }

        void DoAction(Action<NFCTranscieve> run)
        {
            var pending = new List<ICommsMessage>(_messages);
            int done = 0;
            try
            {
                while (pending.Count > 0)
                {
                    ICommsMessage message = pending[0];
                    pending.RemoveAt(0);

                    byte[] reply = null;
                    string error = null;
                    var transfer = new NFCTranscieve(message.GetBytes(CommsChannel.NFC, false), true, DebugTxRx);
                    transfer.ActionResponse += (response, e) => { if (error == null) { reply = response as byte[]; error = e; } };
                    run(transfer);

                    if (reply == null)
                    {
                        Response(null, error ?? AppResources.NFCTagLost);
                        return;
                    }
                    if (!message.SetResponse(reply))
                    {
                        Log.Debug("Message failed: " + message.ResponseAsString);
                        Response(message, "MessageFail");
                        return;
                    }
                    pending.InsertRange(0, message.FollowUpMessages);
                    done++;
                    Progress((double)done / (done + pending.Count), AppResources.ReadingDevice);
                }
            }
            catch (Exception e)
            {
                Log.Error("Transcieve messages: " + e.Message, e);
                Response(null, e.Message);
                return;
            }
            Response(_messages, "");
        }
    }
}
