/*
 * Drives NFC tag exchanges. Each operation method stores a new request in _request, routes that
 * request's responses to one of this class's events, and calls StartScan. StartScan runs on a
 * background task and creates an NFCTagReaderSession under _session_mutex. It then either runs the
 * request on a tag already present, or polls each second until a tag is found, the scan is
 * stopped, or 30 seconds pass. _session_TagArrived connects IsoDep or NfcV unless an NDEF
 * operation is pending, then runs the request. Teardown after departure, abort, connect failure or
 * an unsuccessful scan disposes the session and clears TagInfo, which raises ST25Departed.
 */
using System.Diagnostics;
using Android.Nfc;
using Android.Nfc.Tech;
using System.Threading;
using Java.Util.Concurrent;
using System.Linq;
using ComplianceInterfaces;
using Android.Graphics;
using System.Collections.Generic;
using NFCComms;
using Android.App;
using Xamarin.Forms;
using System.Threading.Tasks;
using System;
using ComplianceDebug;
namespace Compliance.Droid
{
    public class ST25 : Java.Lang.Object, IST25Communicator, NfcAdapter.IOnTagRemovedListener
    {
        TagInfo _tagInfo;

        public event HandleST25Arrived ST25Arrived;
        public event HandleST25Departed ST25Departed;
        public event HandleTranscieveResponse TranscieveResponse;
        public event HandleStatusUpdate StatusUpdate;
        public event HandleTranscieveMessageResponse TranscieveMessageResponse;
        public event HandleScanTimeout ScanTimeout;
        public event HandleProgressUpdate ProgressUpdate;
        public bool LockAbort { get; set; }
        /// <summary>
        /// Closes the tag and clears it, raising ST25Departed, then tears down any open session.
        /// While LockAbort is set only a forced abort does this.
        /// </summary>
        public void Abort(bool force=false)
        {
            if (LockAbort && !force)
                return;
            Log.Debug("Abort called and actioned");
            TryCloseTag();
            TagInfo = null;
            if (_session != null)
            {
                // Reuses the departure handler, so the session is unsubscribed and disposed under
                // the mutex exactly as when the tag leaves.
                _session_TagDeparted(_session, "abort");
            }
        }
        /// <summary>
        /// Detaches every subscriber.
        /// </summary>
        public void RemoveAllMessageResponseHandlers()
        {
            //**** Remove all the event subscriptions to prevent a memory leak.
            if (ST25Arrived != null)
            {
                // GetInvocationList returns a copy of the handler list, so unsubscribing inside
                // the loop does not disturb the iteration.
                foreach (var d in ST25Arrived.GetInvocationList())
                {
                    ST25Arrived -= (HandleST25Arrived)d;
                }
            }
            if (ST25Departed != null)
            {
                foreach (var d in ST25Departed.GetInvocationList())
                {
                    ST25Departed -= (HandleST25Departed)d;
                }
            }
            if (TranscieveResponse != null)
            {
                foreach (var d in TranscieveResponse.GetInvocationList())
                {
                    TranscieveResponse -= (HandleTranscieveResponse)d;
                }
            }
            if (StatusUpdate != null)
            {
                foreach (var d in StatusUpdate.GetInvocationList())
                {
                    StatusUpdate -= (HandleStatusUpdate)d;
                }
            }
            if (TranscieveMessageResponse != null)
            {
                foreach (var d in TranscieveMessageResponse.GetInvocationList())
                {
                    TranscieveMessageResponse -= (HandleTranscieveMessageResponse)d;
                }
            }
            if (ScanTimeout != null)
            {
                foreach (var d in ScanTimeout.GetInvocationList())
                {
                    ScanTimeout -= (HandleScanTimeout)d;
                }
            }
            if (ProgressUpdate != null)
            {
                foreach (var d in ProgressUpdate.GetInvocationList())
                {
                    ProgressUpdate -= (HandleProgressUpdate)d;
                }
            }
        }
        /// <summary>
        /// Setting null raises ST25Departed every time, even when no tag was held. A non-null value
        /// whose ID bytes equal the held tag's is ignored, so the same tag seen twice raises
        /// ST25Arrived once. A tag with a different ID replaces the held one and raises ST25Arrived
        /// with no ST25Departed in between.
        /// </summary>
        public TagInfo TagInfo
        {
            get
            {
                return _tagInfo;
            }
            set
            {
                if (value == null)
                {
                    _tagInfo = null;
                    Log.Debug("Tag being set to NULL");
                    ST25Departed?.Invoke();
                }
                else
                {
                    if (_tagInfo != null)
                    {
                        Log.Debug("New tag: " + BitConverter.ToString(value.androidTag.GetId()));
                        Log.Debug("Existing tag: " + BitConverter.ToString(_tagInfo.androidTag.GetId()));
                    }
                    if (_tagInfo != null && value.androidTag.GetId().SequenceEqual(_tagInfo.androidTag.GetId()))
                    {
                        Log.Debug("Setting TagInfo duplicate ignored");
                        return;
                    }
                    _tagInfo = value;
                    Log.Debug("Tag being set to valid");
                    ST25Arrived?.Invoke();
                }
            }
        }

        /// <summary>
        /// A tag counts as present only when it is assigned and its TechFound flag is set;
        /// StartScan uses the same test to end its polling.
        /// </summary>
        public bool isPresent
        {
            get
            {

                   return _tagInfo != null && _tagInfo.TechFound;
            }
        }

        /// <summary>
        /// The receive limit is public, while the transmit limit below is reachable only through
        /// MaxTxSize.
        /// </summary>
        public const int mMaxPayloadSizeRx = 32;
        private const int mMaxPayloadSizeTx = 241;
        public int MaxTxSize
        {
            get
            {
                return mMaxPayloadSizeTx;
            }
        }
        public bool isAvailable
        {
            get
            {
                    return true;
            }
        }

        /// <summary>
        /// Serialises creating and tearing down _session between StartScan's task and
        /// _session_TagDeparted; each wait is bounded to one second.
        /// </summary>
        Mutex _session_mutex = new Mutex();
        /// <summary>
        /// _request is the operation waiting to run; _started records the last request handed over
        /// in _session_TagArrived so the same request does not run twice.
        /// </summary>
        private NFCActionRequest _request;
        private NFCActionRequest _started;
        private NFCTagReaderSession _session;
        /// <summary>
        /// Set by the NfcV connect task once the tag reports connected, and waited on by
        /// _session_TagArrived.
        /// </summary>
        AutoResetEvent _connectEvent = new AutoResetEvent(false);
        NfcAdapter _nfcAdapter;
        /// <summary>
        /// True while an NDEF request is pending. In that case the IsoDep/NfcV connect is skipped,
        /// and tags with neither technology are still passed to the request.
        /// </summary>
        private bool _readNDEF;

        public ST25(NfcAdapter nfcAdapter)
        {
            // DebugTxRx starts true and is passed to every request created afterwards.
            _nfcAdapter = nfcAdapter;
            DebugTxRx = true;
            _readNDEF = false;
        }

        bool _scanning = false;
        public bool Scanning
        {
            get
            {
                return _scanning;
            }
        }
        public int Timeout { get; set; } = 0;

        public bool DebugTxRx { get; set; }

        /// <summary>
        /// Only ends StartScan's polling loop. The loop then tears the session down, and raises
        /// ScanTimeout only if its countdown had already reached zero.
        /// </summary>
        public void StopScan()
        {
            _scanning = false;
        }

        /// <summary>
        /// Returns at once; the work runs on a thread-pool task. Example with noTimeout false:
        /// timeout counts 30, 29 and so on, one step per second. On reaching 0, the session is
        /// disposed and ScanTimeout fires. If StopScan is called when timeout is 12, the session is
        /// disposed and no ScanTimeout is raised. With noTimeout true the count stays 30, so this
        /// path never raises ScanTimeout.
        /// </summary>
        public void StartScan(bool noTimeout)
        {
            _ = Task.Run(() =>
              {
                  Log.Debug("StartScan");

                  _session_mutex.WaitOne(1000);
                  try
                  {
                      // A session left from an earlier scan is reused, so its three handlers stay
                      // subscribed once.
                      if (_session == null)
                      {
                          Log.Debug("StartScann- create new session");
                          _session = new NFCTagReaderSession(this);
                          _session.TagArrived += _session_TagArrived;
                          _session.TagDeparted += _session_TagDeparted;
                          _session.TagFinished += _session_TagFinished;
                      }
                  }
                  finally
                  {
                      _session_mutex.ReleaseMutex();
                  }
                  // If the session already has the tag, the new request runs on it directly
                  // without waiting for a scan; a tag still arriving reaches it through the session.
                  if (_session?.Tag != null && _session.Tag.TechFound)
                  {
                      Log.Debug("Scan skipped as tag already here - calling _session_TagArrived");
                      _session_TagArrived(_session);
                      return;
                  }
                  Log.Debug("Scan open");
                  _scanning = true;
                  int timeout = 30;
                  while (_scanning && (noTimeout || timeout > 0))
                  {
                    Thread.Sleep(1000);
                    if (!noTimeout) timeout--;
                    // The request itself runs from the session's TagArrived callback, so returning
                    // here leaves the session open for it.
                    if((this.TagInfo != null && this.TagInfo.TechFound))
                      {
                          Log.Debug("Scan finished as tag found");
                        return;
                      }
                  }
                  if (timeout <= 0)
                  {
                      Log.Debug("Scan closing - timeout");
                  }

                  // Reached when polling ends without a tag. The handlers are detached before
                  // disposal so no callback reaches a disposed session, and clearing TagInfo
                  // raises ST25Departed.
                  _session_mutex.WaitOne(1000);
                  try
                  {
                      if (_session != null)
                      {
                          Log.Debug("Scan closing - killing session");
                          _session.TagArrived -= _session_TagArrived;
                          _session.TagDeparted -= _session_TagDeparted;
                          _session.TagFinished -= _session_TagFinished;
                          TagInfo = null;
                          _session.Dispose();
                          _session = null;
                      }
                      else
                      {
                          Log.Debug("Scan closing - no session to kill");
                      }
                  }
                  finally
                  {
                      _session_mutex.ReleaseMutex();
                  }

                  Log.Debug("Scan closing");
                  if (timeout <= 0)
                  {
                      ScanTimeout?.Invoke();
                  }
              });
        }


        /// <summary>
        /// Closes the tag technology, then asks the adapter to ignore this tag with a 1000 ms
        /// debounce and this object as listener. The same tag is then not delivered again while it
        /// stays in the field, and OnTagRemoved runs after it leaves. The session itself is not
        /// disposed here.
        /// </summary>
        private void _session_TagFinished(NFCTagReaderSession session, string reason)
        {
            Log.Debug("ST25: Session finished");
            _scanning = false;

            TryCloseTag();

            var tagInfo = TagInfo;
            if (_nfcAdapter != null && tagInfo != null)
            {
                Log.Debug("Calling NFCAdaptor.Ignore");
                // TagInfo may already be null here, so it is checked first.
                _nfcAdapter.Ignore(tagInfo.androidTag, 1000, this, null);
            }
        }

        /// <summary>
        /// Handles both a real departure and Abort. It stops polling, then under the mutex detaches
        /// the three handlers before disposing. A null session means teardown already happened, and
        /// that case is only logged.
        /// </summary>
        private void _session_TagDeparted(NFCTagReaderSession session, string reason)
        {
            Log.Debug("ST25: Tag departed");
            _scanning = false;
            _session_mutex.WaitOne(1000);
            try
            {
                if (_session != null)
                {
                    Log.Debug("ST25: Tag departed - removing listener");

                    _session.TagArrived -= _session_TagArrived;
                    _session.TagDeparted -= _session_TagDeparted;
                    _session.TagFinished -= _session_TagFinished;
                    // Cleared only when set, so ST25Departed is not raised a second time here.
                    if (TagInfo != null)
                    {
                        TagInfo = null;
                    }
                    _session.Dispose();
                    _session = null;
                }
                else
                {
                    Log.Debug("ST25: Tag departed - no session");
                }
            }
            finally
            {
                _session_mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Closes whichever of IsoDep or NfcV the current tag exposes. Any exception, including the
        /// one thrown for a missing tag, is logged and swallowed, so callers may use this before
        /// connecting or after the tag has gone.
        /// </summary>
        private void TryCloseTag()
        {
            try
            {
                if (TagInfo == null)
                {
                    throw new Exception("TagInfo is null");
                }
                if (TagInfo.IsIsoDep)
                {
                    TagInfo.IsoDep.Close();
                }
                else if (TagInfo.IsNfcV)
                {
                    TagInfo.NfcV.Close();
                }
                Log.Debug("Closed tag");
            }
            catch (Exception ex)
            {
                Log.Error("Exception closing tag " + ex.Message);
                //Can't close the tag, it's not there
            }
        }

        /// <summary>
        /// Runs the pending request on the arrived tag. Example: request R is pending and _started
        /// holds an earlier X. The first call swaps in R, gets X back and proceeds; a second call
        /// for R gets R back and returns. _started is never reset, so each operation needs a fresh
        /// request object, which each operation method creates.
        /// </summary>
        private void _session_TagArrived(NFCTagReaderSession session)
        {
            Log.Debug("ST25: Tag arrived");
            // The scan task and the tag's arrival can both hand over the same request; it runs once.
            if (Interlocked.Exchange(ref _started, _request) == _request)
                return;
            if (session.Tag.IsIsoDep)
            {
                if (_readNDEF == false)
                {
                    // Connect runs only when IsoDep is not already open, and TryCloseTag first
                    // closes whatever technology TagInfo holds.
                    if (session.Tag.IsoDep.IsConnected == false)
                    {
                        TryCloseTag();
                        Log.Debug("ST25: Opening IsoDep Tag");
                        session.Tag.IsoDep.Connect();
                    }
                    else
                    {
                        Log.Debug("ST25: Tag already open");
                    }
                }

                Log.Debug("ST25: Calling DoAction");
                _request.DoAction(session, session.Tag.IsoDep);
            }
            else if (session.Tag.IsNfcV)
            {
                if (_readNDEF == false)
                {
                    // Allows up to 5 connect attempts, each waiting at most 2 seconds on
                    // _connectEvent: roughly 10 seconds in all before giving up.
                    int retry = 5;
                    // The 1 ms wait consumes a signal left over from an earlier connect, since an
                    // AutoResetEvent resets when a wait succeeds. Without it, the first 2-second
                    // wait could return at once.
                    _connectEvent.WaitOne(1);
                    while (session.Tag.NfcV.IsConnected == false)
                    {
                        TryCloseTag();
                        Log.Debug("ST25: Opening NfcV Tag");

                        // Connect blocks, so it runs on its own task, and the bounded wait below
                        // limits how long this thread is held.
                        _ = Task.Run(() =>
                          {
                              Log.Debug("ST25: Calling Connect");
                              session.Tag.NfcV.Connect();
                              Log.Debug("ST25: Back from Connect");

                              if (session.Tag.NfcV.IsConnected)
                              {
                                  _connectEvent.Set();
                              }
                          });

                        if (session.Tag.NfcV.IsConnected == false)
                        {
                            Log.Debug("ST25: Waiting for Connect");
                            _connectEvent.WaitOne(2000);
                            if (session.Tag.NfcV.IsConnected == false)
                            {
                                Log.Debug("ST25: Still not Connected");
                                TryCloseTag();
                                retry--;
                                // After the fifth failed attempt the session is dropped as at scan
                                // end, the tag is ignored for 1000 ms, and clearing TagInfo raises
                                // ST25Departed. ScanTimeout then reports the failure, and the
                                // request's DoAction is never called.
                                if (retry == 0)
                                {
                                    Log.Debug("ST25: Give up connecting");
                                    _session.TagArrived -= _session_TagArrived;
                                    _session.TagDeparted -= _session_TagDeparted;
                                    _session.TagFinished -= _session_TagFinished;
                                    if (TagInfo != null)
                                    {
                                        Log.Debug("Calling NFCAdaptor.Ignore");
                                        _nfcAdapter.Ignore(TagInfo.androidTag, 1000, this, null);
                                        TagInfo = null;
                                    }
                                    _session.Dispose();
                                    _session = null;
                                    _scanning = false;

                                    ScanTimeout?.Invoke();
                                    return;
                                }
                            }
                        }
                    }
                    Log.Debug("ST25: Tag already open");
                }

                Log.Debug("ST25: Calling DoAction");
                _request.DoAction(session, session.Tag.NfcV);
            }
            else
            {
                // With an NDEF request, a tag with neither technology still runs it through the
                // NfcV overload; NFCReadNDEF's overloads do not use that argument. Without NDEF
                // mode such a tag is left alone.
                if (_readNDEF)
                {
                    Log.Debug("ST25: Calling DoAction on NDEF tag");
                    _request.DoAction(session, session.Tag.NfcV);
                }
            }
        }

        /// <summary>
        /// Returns an empty ST25MBStatus straight away; the real status arrives later through
        /// StatusUpdate once a tag is found.
        /// </summary>
        public ST25MBStatus ReadStatus()
        {
            _readNDEF = false;
            _request = new NFCReadStatus(DebugTxRx, true);
            _request.ActionResponse += _request_ActionResponse;
            StartScan(false);
            return new ST25MBStatus();
        }

        /// <summary>
        /// A response that is not an ST25MBStatus is forwarded as null.
        /// </summary>
        private void _request_ActionResponse(object response, string error)
        {
            StatusUpdate?.Invoke(response as ST25MBStatus, error);
        }

        /// <summary>
        /// Returns null at once; the reply bytes arrive through TranscieveResponse.
        /// </summary>
        public byte[] Transcieve(byte[] data)
        {
            _readNDEF = false;
            _request = new NFCTranscieve(data, DebugTxRx);
            _request.ActionResponse += _requestTranscieve_ActionResponse;
            StartScan(false);
            return null;
        }

        /// <summary>
        /// A non-null response must be a byte array for the cast to succeed.
        /// </summary>
        private void _requestTranscieve_ActionResponse(object response, string error)
        {
            if (response != null)
            {
                TranscieveResponse?.Invoke((byte[])response, error);
            }
            else
            {
                TranscieveResponse?.Invoke(null, error);
            }
        }




        /// <summary>
        /// Sends a list of messages in one session. Progress is forwarded through ProgressUpdate
        /// and the result through TranscieveMessageResponse. noTimeout keeps the scan waiting until
        /// a tag appears or StopScan is called.
        /// </summary>
        public void Transcieve(List<ICommsMessage> messages, bool noTimeout)
        {
            _readNDEF = false;
            _request = new NFCTranscieveMessages(messages, DebugTxRx);
            _request.ActionResponse += _request_ActionResponse1;
            _request.ProgressUpdate += _request_ProgressUpdate;
            StartScan(noTimeout);
        }

        private void _request_ProgressUpdate(double progress, string message)
        {
            ProgressUpdate?.Invoke(progress, message);
        }

        private void _request_ActionResponse1(object response, string error)
        {
            if (response != null)
            {
                TranscieveMessageResponse?.Invoke(response as object, error);
            }
            else
            {
                TranscieveMessageResponse?.Invoke(null, error);
            }
        }

        /// <summary>
        /// NDEF mode skips the IsoDep/NfcV connect. The result shares TranscieveMessageResponse
        /// with ReadNDEF and message transfers.
        /// </summary>
        public void WriteNDEF(string message)
        {
            _readNDEF = true;
            _request = new NFCWriteNDEF(DebugTxRx, message);
            _request.ActionResponse += _request_ActionResponse2;
            StartScan(false);
        }

        /// <summary>
        /// With NFCReadNDEF, TranscieveMessageResponse fires once per record payload, then once
        /// more with null data and "NDEFDone".
        /// </summary>
        public void ReadNDEF(bool noTimeout)
        {
            _readNDEF = true;
            _request = new NFCReadNDEF(DebugTxRx);
            _request.ActionResponse += _request_ActionResponse2;
            StartScan(noTimeout);
        }

        private void _request_ActionResponse2(object response, string error)
        {
            if (response != null)
            {
                TranscieveMessageResponse?.Invoke(response as object, error);
            }
            else
            {
                TranscieveMessageResponse?.Invoke(null, error);
            }
        }

        /// <summary>
        /// Called by the adapter after a tag ignored with this listener has left the field;
        /// clearing TagInfo raises ST25Departed.
        /// </summary>
        public void OnTagRemoved()
        {
            Log.Debug("ST25: OnTagRemoved");
            TagInfo = null;
        }
    }

    



}
