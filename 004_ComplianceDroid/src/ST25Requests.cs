/*
 * Implements NFC requests that each run against a tag handed over by an NFCTagReaderSession,
 * through either an IsoDep or an NfcV overload of DoAction. NFCWriteNDEF writes a text string as a
 * single MIME-type NDEF record, and NFCReadStatus sends one status command and returns the decoded
 * status flags. NFCTranscieve carries out a full exchange with the tag's message area: it sends
 * the data in chunks of up to 241 bytes, polls the status until the tag has put a reply, reads the
 * reply length, reads the reply in pieces of up to 32 bytes, and then sends the next chunk until
 * all data is sent. These steps call one another directly, so the whole transfer runs as a nested
 * chain of calls that blocks the calling thread, including its short sleeps, and results and
 * errors are reported through Response.
 */
using Android.Nfc.Tech;
using Android.Nfc;
using Android.Util;
using Android.Views;
using ComplianceDebug;
using System;
using System.Text;
using Debug = ComplianceDebug;
using AndHUD;
using Application = Android.App.Application;
using Xamarin.Forms;
using Compliance;
using Compliance.Droid;
using AlertDialog = Android.App.AlertDialog;
using ComplianceLib;
using System.Security.Cryptography;
using Org.Apache.Http.Authentication;
using Language.ResX;

namespace Compliance.Droid
{
    /// <summary>
    /// Writes one string to a tag through Ndef.Get, whichever technology the session reports; both
    /// DoAction overloads ignore the typed tag and go through session.Tag instead.
    /// </summary>
    public class NFCWriteNDEF : NFCActionRequest
    {
        bool _debug;
        /// <summary>
        /// Text written as the record payload; set once by the constructor.
        /// </summary>
        string _message;
        public NFCWriteNDEF(bool debug, string message)
        {
            _debug = debug;
            _message = message;
        }

        public override void DoAction(NFCTagReaderSession session, IsoDep tag)
        {
            DoAction(session);
        }

        public override void DoAction(NFCTagReaderSession session, NfcV tag)
        {
            DoAction(session);
        }

        /// <summary>
        /// Builds a MIME-media record with an empty type and id and the text as payload, encoded as
        /// ASCII, so any character outside ASCII is written as '?'.
        /// </summary>
        NdefRecord createRecord(string text)
        {
            NdefRecord record = new NdefRecord(NdefRecord.TnfMimeMedia, new byte[0], new byte[0], Encoding.ASCII.GetBytes(text));
            return record;
        }

        /// <summary>
        /// Connects, writes the record as a one-record message and reports through Response;
        /// success is signalled by the string "NDEFDone" in the error argument with a null result,
        /// so callers must compare that string rather than test for a null error.
        /// </summary>
        private void DoAction(NFCTagReaderSession session)
        {
            Debug.Log.Debug($"Write NDEF DoAction");
            
            // Ndef.Get returns null for tags that do not support NDEF; Connect then fails and
            // the error is reported.
            Ndef ndef = Ndef.Get(session.Tag.androidTag);
         
            // A write rejected by the tag or a failed connect is reported with the exception
            // message, and the finally block still closes the connection.
            try
            {
                NdefRecord ndefRecord = createRecord(_message);

                ndef.Connect();
                NdefMessage message = new NdefMessage(ndefRecord);

                ndef.WriteNdefMessage(message);

                Response(null, "NDEFDone");
            }
            catch (Exception e)
            {
                Response(null, e.Message);
            }
            finally
            {
                //Finished
                ndef?.Close();
            }
        }
    }

    /// <summary>
    /// Runs a write, poll and read cycle over the tag's message area for each chunk of _data,
    /// collecting the tag's reply into final_response.
    /// </summary>
    public class NFCTranscieve : NFCActionRequest
    {
        /// <summary>
        /// Whole request payload; _send_offset marks how much of it the tag has accepted, out of
        /// _send_length.
        /// </summary>
        byte[] _data;
        /// <summary>
        /// Buffer for the reply being read, sized from the length the tag reports; _offset counts
        /// the bytes filled so far out of _length.
        /// </summary>
        byte[] _response = null;
        int _offset;
        int _length;
        int _send_offset;
        int _send_length;
        /// <summary>
        /// Result passed to Response; sized to the sent data unless _auto_length is set, in which
        /// case it is replaced by a buffer of exactly the reply length after each block.
        /// </summary>
        byte[] final_response;
        /// <summary>
        /// Set by the TagDeparted handler and checked before each status poll and each read, so a
        /// departed tag ends the transfer with AppResources.NFCTagLost.
        /// </summary>
        bool _tag_departed;
        bool _auto_length;
        NFCTagReaderSession _session;
        /// <summary>
        /// After DoAction exactly one of nfcV and isoDep is non-null; the send, status, length and
        /// read steps all branch on isoDep != null.
        /// </summary>
        NfcV nfcV = null;
        IsoDep isoDep = null;

        /// <summary>
        /// When true, each request and reply is logged as hex.
        /// </summary>
        public bool DebugTxRx { get; set; }

        /// <summary>
        /// Without auto length the reply must fit into a buffer the size of data: a longer reply
        /// makes the final copy throw, which is reported as an error, and a shorter one leaves the
        /// remaining bytes as they were, zero on the first block.
        /// </summary>
        public NFCTranscieve(byte[] data, bool debugtxrx)
        {
            DebugTxRx = debugtxrx;

            _data = data;
            _send_length = data.Length;
            _send_offset = 0;

            final_response = new byte[_send_length];
        }

        /// <summary>
        /// Same setup plus _auto_length, which makes the result exactly as long as the last reply
        /// read.
        /// </summary>
        public NFCTranscieve(byte[] data, bool auto_length, bool debugtxrx)
        {
            DebugTxRx = debugtxrx;

            _data = data;
            _send_length = data.Length;
            _send_offset = 0;
            _auto_length = auto_length;
            final_response = new byte[_send_length];
        }

        /// <summary>
        /// Detaches the departure handler before reporting, so a departure after the result is
        /// given no longer changes this request's state.
        /// </summary>
        public override void Response(object response, string error)
        {
            _session.TagDeparted -= Session_TagDeparted;
            base.Response(response, error);
        }

        /// <summary>
        /// Subscribes to departure before the first transmit so a tag lost at any later step is
        /// noticed, and clears nfcV so later steps take the IsoDep path.
        /// </summary>
        public override void DoAction(NFCTagReaderSession session, Android.Nfc.Tech.IsoDep tag)
        {
            session.TagDeparted += Session_TagDeparted;

            nfcV = null;
            _session = session;
            isoDep = tag;

            DoSendIsoDep();
        }

        /// <summary>
        /// Only records the departure; the running step is not interrupted, and the flag takes
        /// effect at the next RequestReadStatus or RequestRead.
        /// </summary>
        private void Session_TagDeparted(NFCTagReaderSession session, string reason)
        {
            session.TagDeparted -= Session_TagDeparted;
            _tag_departed = true;
        }

        /// <summary>
        /// NfcV counterpart of the IsoDep entry point; clearing isoDep routes every later step to
        /// the NfcV methods.
        /// </summary>
        public override void DoAction(NFCTagReaderSession session, Android.Nfc.Tech.NfcV tag)
        {
            session.TagDeparted += Session_TagDeparted;

            isoDep = null;
            _session = session;
            nfcV = tag;
            DoSendNfcV();
        }

        /// <summary>
        /// Sends the next chunk of at most 241 bytes starting at _send_offset, wrapped in the
        /// IsoDep write command, then moves on to polling the status.
        /// </summary>
        void DoSendIsoDep()
        {
            // A TagLostException resends the same chunk, since _send_offset only advances on
            // success; the third loss reports the error.
            int retries = 3;

            while (retries > 0)
            {
                try
                {
                    // Chunk size is the smaller of 241 and what remains: for 300 bytes the first
                    // chunk is 241 and the second 59.
                    int current_length = _send_length - _send_offset > 241 ? 241 : _send_length - _send_offset;

                    byte[] data = new byte[current_length + 1];

                    // The length is sent as count minus one, so a 241-byte chunk carries 240
                    // (0xF0).
                    data[0] = (byte)(current_length - 1);
                    Array.Copy(_data, _send_offset, data, 1, current_length);

                    // The frame is four header bytes, a length byte, the length-prefixed chunk and
                    // a closing 0x03; for a 241-byte chunk data is 242 bytes and the request 248.
                    byte[] request = new byte[data.Length + 6];

                    request[0] = 0xa2;
                    request[1] = 0xaa; //Write
                    request[2] = 0x00;
                    request[3] = 0x00;
                    // Counts the inner length byte too, so it is one more than the chunk size, 242
                    // for a full chunk.
                    request[4] = (byte)data.Length;
                    Array.Copy(data, 0, request, 5, data.Length);

                    request[data.Length + 5] = 0x03;

                    if (DebugTxRx)
                        Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                    var result = isoDep.Transceive(request);

                    if (DebugTxRx)
                        Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                    // Only a two-byte reply counts as accepted; any other reply, or a null one,
                    // goes to the general catch and ends the transfer.
                    if (result != null && result.Length == 2)
                    {
                        //Done
                        _send_offset += current_length;
                        Debug.Log.Debug($"Write: done");
                        // The rest of the exchange, including any later chunks, runs inside this
                        // call, so break is reached only after it returns.
                        RequestReadStatus();
                        break;
                    }
                    else
                        throw new Exception("Null Response");
                }
                catch (TagLostException e)
                {
                    // retries counts down from 3; between attempts the thread sleeps 10 ms.
                    retries--;
                    if (retries == 0)
                    {
                        Debug.Log.Debug($"Write: error: {e.Message}");
                        Response(null, e.Message);
                    }
                    else
                        System.Threading.Thread.Sleep(10);
                }

                catch (Exception e)
                {
                    Debug.Log.Debug($"Write: error: {e.Message}");
                    Response(null, e.Message);
                    // Ends the loop after reporting; errors other than a lost tag are not retried.
                    retries = 0;
                }
            }
        }

        /// <summary>
        /// Same chunking as DoSendIsoDep, sent over NfcV as a three-byte header followed by the
        /// length-prefixed chunk with no trailing byte; a full chunk gives a 245-byte request.
        /// </summary>
        void DoSendNfcV()
        {
            int retries = 3;

            while (retries > 0)
            {
                try
                {
                    int current_length = _send_length - _send_offset > 241 ? 241 : _send_length - _send_offset;

                    byte[] data = new byte[current_length + 1];

                    data[0] = (byte)(current_length - 1);
                    Array.Copy(_data, _send_offset, data, 1, current_length);

                    byte[] request = new byte[data.Length + 3];
                    request[0] = 0x02;
                    request[1] = 0xaa;
                    request[2] = 0x02;

                    Array.Copy(data, 0, request, 3, data.Length);

                    if (DebugTxRx)
                        Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                    var result = nfcV.Transceive(request);

                    if (DebugTxRx)
                        Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                    // A reply with the error flag set goes to the general catch, like the
                    // IsoDep path's wrong-length reply.
                    if (result != null && result[0] == 0x00)
                    {
                        //Done
                        _send_offset += current_length;
                        Debug.Log.Debug($"Write: done");
                        // As on the IsoDep path, the remaining exchange runs nested inside this
                        // call before break is reached.
                        RequestReadStatus();
                        break;
                    }
                    else
                        throw new Exception("Null Response");
                }
                catch (TagLostException e)
                {
                    retries--;
                    if (retries == 0)
                    {
                        Debug.Log.Debug($"Write: error: {e.Message}");
                        Response(null, e.Message);
                    }
                    else
                        System.Threading.Thread.Sleep(10);
                }

                catch (Exception e)
                {
                    Debug.Log.Debug($"Write: error: {e.Message}");
                    Response(null, e.Message);
                    retries = 0;
                }
            }
        }

        /// <summary>
        /// Checks for departure, then waits 20 ms before each status poll; this is also the
        /// re-entry point for repeated polls, so each one pays the delay.
        /// </summary>
        void RequestReadStatus()
        {
            if (_tag_departed)
                Response(null, AppResources.NFCTagLost);
            else
            {
                Debug.Log.Debug($"Write: RequestStatus");
                System.Threading.Thread.Sleep(20);

                if (isoDep != null)
                    ReadStatusIsoDep();
                else
                    ReadStatusNfcV();
            }
        }

        /// <summary>
        /// Sends the status command and picks the next step from the status byte: a message put by
        /// the host starts reading, a disabled state ends with AppResources.NFCNotEnabled, and
        /// otherwise it polls again.
        /// </summary>
        void ReadStatusIsoDep()
        {
            try
            {
                byte[] request = new byte[7];

                request[0] = 0xa2;
                request[1] = 0xad; //Status
                request[2] = 0x00;
                request[3] = 0x00;
                request[4] = 0x01;
                request[5] = 0x0d;
                request[6] = 0x03;

                if (DebugTxRx)
                    Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                var result = isoDep.Transceive(request);

                if (DebugTxRx)
                    Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                // The expected reply is the status byte followed by 90 00, the ISO 7816 success
                // status word; a 3-byte reply with another status word reports "Request failed".
                if (result != null && result.Length == 3)
                {
                    if (result[1] == 0x90 && result[2] == 0x00)
                    {
                        Debug.Log.Debug($"ReadStatus: resp: {BitConverter.ToString(result)}");

                        // Bit 0x01 sets MBEnabled, 0x02 HasHostPutMsg, 0x04 HasRFPutMsg, 0x10
                        // HasHostMissMsg and 0x20 HasRFMissMsg; only the first two decide anything
                        // here.
                        NFCComms.ST25MBStatus status = new NFCComms.ST25MBStatus();
                        status.HasHostMissMsg = (result[0] & 0x10) == 0x10;
                        status.HasHostPutMsg = (result[0] & 0x02) == 0x02;
                        status.HasRFPutMsg = (result[0] & 0x04) == 0x04;
                        status.HasRFMissMsg = (result[0] & 0x20) == 0x20;
                        status.MBEnabled = (result[0] & 0x01) == 0x01;

                        // HasHostPutMsg is tested before MBEnabled, so a byte of 0x02 still leads
                        // to a read; 0x03 reads, 0x01 polls again and 0x00 reports not enabled.
                        if (status.HasHostPutMsg)
                        {
                            RequestMessageLength();
                        }
                        else if (!status.MBEnabled)
                        {
                            Response(null, AppResources.NFCNotEnabled);
                        }
                        else
                        {
                            // Polling has no count limit; it continues until a message appears,
                            // the enabled bit clears, an error occurs or the tag is reported as
                            // departed.
                            RequestReadStatus();
                        }
                    }
                    else
                    {
                        Response(null, "Request failed");
                    }
                }
                else
                {
                    Response(null, "Unexpected length");
                }
            }
            catch (TagLostException e)
            {
                Debug.Log.Debug($"ReadStatus: error: {e.Message}");
                // A lost tag here is not retried and reports the localized NFCTagLost text rather
                // than the exception message.
                Response(null, AppResources.NFCTagLost);
            }

            catch (System.Exception e)
            {
                Debug.Log.Debug($"ReadStatus: error: {e.Message}");
                Response(null, e.Message);
            }
        }

        /// <summary>
        /// NfcV form of the status poll; the reply is a flag byte then the status byte, and a
        /// non-zero flag byte makes it poll again after 200 ms instead of failing.
        /// </summary>
        void ReadStatusNfcV()
        {
            int retries = 3;

            while (retries > 0)
            {
                try
                {
                    byte[] request = new byte[4];

                    request[0] = 0x02;
                    request[1] = 0xad; //Status
                    request[2] = 0x02;
                    request[3] = 0x0d;

                    if (DebugTxRx)
                        Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                    var result = nfcV.Transceive(request);

                    if (DebugTxRx)
                        Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                    if (result != null && result.Length == 2)
                    {
                        if (result[0] == 0x00)
                        {
                            Debug.Log.Debug($"ReadStatus: resp: {BitConverter.ToString(result)}");

                            NFCComms.ST25MBStatus status = new NFCComms.ST25MBStatus();
                            status.HasHostMissMsg = (result[1] & 0x10) == 0x10;
                            status.HasHostPutMsg = (result[1] & 0x02) == 0x02;
                            status.HasRFPutMsg = (result[1] & 0x04) == 0x04;
                            status.HasRFMissMsg = (result[1] & 0x20) == 0x20;
                            status.MBEnabled = (result[1] & 0x01) == 0x01;

                            if (status.HasHostPutMsg)
                            {
                                RequestMessageLength();
                            }
                            else if (!status.MBEnabled)
                            {
                                Response(null, AppResources.NFCNotEnabled);
                                retries = 0;
                            }
                            else
                            {
                                RequestReadStatus();
                            }
                        }
                        else
                        {
                            // Longer wait than the usual 20 ms before polling again after an error
                            // flag.
                            System.Threading.Thread.Sleep(200);
                            RequestReadStatus();
                        }
                    }
                    else
                    {
                        Response(null, "Unexpected length");
                    }
                    // Any handled reply leaves the loop; only a TagLostException reaches the
                    // retry.
                    break;
                }
                catch (TagLostException e)
                {
                    Debug.Log.Debug($"ReadStatus: tag lost");

                    // Resends the status command for up to three attempts in total, 10 ms apart.
                    retries--;
                    if (retries == 0)
                    {
                        Debug.Log.Debug($"ReadStatus: error: {e.Message}");
                        Response(null, e.Message);
                    }
                    else
                        System.Threading.Thread.Sleep(10);
                }

                catch (Exception e)
                {
                    Debug.Log.Debug($"ReadStatus: error: {e.Message}");
                    Response(null, e.Message);
                    retries = 0;
                }
            }
        }

        /// <summary>
        /// Dispatches on the stored technology, as RequestReadStatus and RequestRead do.
        /// </summary>
        void RequestMessageLength()
        {
            if (isoDep != null)
                RequestMessageLengthIsoDep();
            else
                RequestMessageLengthNfcV();
        }

        /// <summary>
        /// Sends the Info command; the reply is a length byte and a two-byte status, and the length
        /// is stored plus one, so 0x1F gives 32 and the range is 1 to 256.
        /// </summary>
        void RequestMessageLengthIsoDep()
        {
            try
            {
                byte[] request = new byte[6];

                request[0] = 0xa2; //Info
                request[1] = 0xab;
                request[2] = 0x00;
                request[3] = 0x00;
                request[4] = 0x00;
                request[5] = 0x03;

                if (DebugTxRx)
                    Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                var result = isoDep.Transceive(request);

                if (DebugTxRx)
                    Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                if (result != null && result.Length == 3)
                {
                    _length = result[0] + 1;

                    Debug.Log.Debug($"RequestMessageLength: Length {_length}");

                    // Restarts the read position and allocates the buffer for this reply before
                    // the first read.
                    _offset = 0;
                    _response = new byte[_length];

                    RequestRead();
                }
                else
                    throw new Exception("Null Response");
            }
            catch (Exception e)
            {
                Debug.Log.Debug($"ReadLength: error: {e.Message}");
                Response(null, e.Message);
            }
        }

        /// <summary>
        /// The NfcV Info reply must be two bytes with a zero flag byte; the second byte is the
        /// length minus one, as on IsoDep.
        /// </summary>
        void RequestMessageLengthNfcV()
        {
            try
            {
                byte[] uid = _session.Tag.androidTag.GetId();

                byte[] request = new byte[3];

                request[0] = 0x02; //Info
                request[1] = 0xab;
                request[2] = 0x02;

                if (DebugTxRx)
                    Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                var result = nfcV.Transceive(request);

                if (DebugTxRx)
                    Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                if (result != null && result.Length == 2 && result[0]==0)
                {
                    _length = result[1] + 1;

                    Debug.Log.Debug($"RequestMessageLength: Length {_length}");

                    _offset = 0;
                    _response = new byte[_length];

                    RequestRead();
                }
                else
                    throw new Exception("Null Response");
            }
            catch (Exception e)
            {
                Debug.Log.Debug($"ReadLength: error: {e.Message}");
                Response(null, e.Message);
            }
        }

        /// <summary>
        /// Entry point for each read step, checking for departure before every piece.
        /// </summary>
        void RequestRead()
        {
            if (_tag_departed)
                Response(null, AppResources.NFCTagLost);
            else
            {
                if (isoDep != null)
                    RequestReadIsoDep();
                else
                    RequestReadNfcV();
            }
        }

        /// <summary>
        /// Reads the next piece of the reply at _offset and calls RequestRead again until _length
        /// bytes are in _response.
        /// </summary>
        void RequestReadIsoDep()
        {
            try
            {
                // The piece size is sent as count minus one: 31 for a full 32-byte piece, else
                // remaining minus one. For a 40-byte reply the first read asks for 31 (32 bytes)
                // and the second for 7 (8 bytes).
                int current_length = _length - _offset > 32 ? 31 : (_length - _offset) -1;

                Debug.Log.Debug($"RequestRead: Offset: {_offset} length: {current_length}");

                byte[] request = new byte[8];

                request[0] = 0xa2;
                request[1] = 0xac; //Read
                request[2] = 0x00;
                request[3] = 0x00;                        //Addr is 16 bit
                request[4] = 0x02;
                // The offset is sent as one byte; with _length at most 256 the largest offset used
                // is 224, which fits.
                request[5] = (byte)_offset;
                request[6] = (byte)current_length;
                request[7] = (byte)(_length + 3);

                if (DebugTxRx)
                    Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                var result = isoDep.Transceive(request);

                if (DebugTxRx)
                    Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                // The reply is the data followed by a two-byte status, so it must be
                // current_length + 3 bytes, 34 for a full piece; only the length is checked, not
                // the status word.
                if (result != null && result.Length == current_length + 3)
                {
                    Array.Copy(result, 0, _response, _offset, result.Length - 2);
                    _offset += result.Length - 2;

                    // Each piece recurses, so a 256-byte reply makes eight nested read calls.
                    if (_offset < _length)
                        RequestRead();
                    else
                    {
                        //Done
                        Debug.Log.Debug($"RequestRead: Finished Block ");
                        if (_auto_length)
                            final_response = new byte[_length];

                        // Copies into final_response from index 0, so each block replaces the
                        // previous reply rather than appending to it.
                        Array.Copy(_response, 0, final_response, 0, _response.Length);

                        // When all chunks have been sent the result is reported; otherwise the
                        // next chunk is sent, starting another write, poll and read cycle.
                        if (_send_offset >= _send_length)
                        {
                            Debug.Log.Debug($"RequestRead: Finished Transfer ");
                            Response(final_response);
                        }
                        else
                        {
                            DoSendIsoDep();
                        }
                    }
                }
                else
                    throw new Exception("Null Response");
            }
            catch (Exception e)
            {
                Debug.Log.Debug($"Read: error: {e.Message}");
                Response(null, e.Message);
            }
        }

        /// <summary>
        /// NfcV read: the reply is a flag byte followed by the data, so it must be current_length +
        /// 2 bytes and the data is copied from index 1; the flag byte itself is not checked.
        /// </summary>
        void RequestReadNfcV()
        {
            try
            {
                byte[] uid = _session.Tag.androidTag.GetId();

                int current_length = _length - _offset > 32 ? 31 : (_length - _offset) - 1;

                Debug.Log.Debug($"RequestRead: Offset: {_offset} length: {current_length}");

                byte[] request = new byte[5];

                request[0] = 0x02;
                request[1] = 0xac; //Read
                request[2] = 0x02;
                // Offset and count use the same one-byte encoding as the IsoDep read.
                request[3] = (byte)_offset;
                request[4] = (byte)current_length;

                if (DebugTxRx)
                    Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                var result = nfcV.Transceive(request);

                if (DebugTxRx)
                    Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                if (result != null && result.Length == current_length + 2)
                {
                    Array.Copy(result, 1, _response, _offset, result.Length - 1);
                    _offset += result.Length - 1;

                    if (_offset < _length)
                        RequestRead();
                    else
                    {
                        //Done
                        Debug.Log.Debug($"RequestRead: Finished Block ");
                        if (_auto_length)
                            final_response = new byte[_length];

                        Array.Copy(_response, 0, final_response, 0, _response.Length);

                        if (_send_offset >= _send_length)
                        {
                            Debug.Log.Debug($"RequestRead: Finished Transfer {BitConverter.ToString(final_response)}");
                            Response(final_response);
                        }
                        else
                        {
                            DoSendNfcV();
                        }
                    }
                }
                else
                    throw new Exception("Null Response");
            }
            catch (Exception e)
            {
                Debug.Log.Error($"Read: error: {e.Message}", e);
                Response(null, e.Message);
            }
        }
    }

    /// <summary>
    /// Sends a single status command, reports the decoded status through Response, then invalidates
    /// the session unless the constructor asked otherwise.
    /// </summary>
    public class NFCReadStatus : NFCActionRequest
    {
        /// <summary>
        /// Defaults to true, so by default the session is closed after this one request.
        /// </summary>
        bool _invalidate_when_done;
        public bool DebugTxRx { get; set; }
        public NFCReadStatus(bool debugtxrx, bool invalidate_when_done = true)
        {
            DebugTxRx = debugtxrx;
            _invalidate_when_done = invalidate_when_done;
        }

        /// <summary>
        /// Same command and reply checks as ReadStatusIsoDep in NFCTranscieve, but the decoded
        /// status is handed to the caller instead of choosing a next step.
        /// </summary>
        public override void DoAction(NFCTagReaderSession session, Android.Nfc.Tech.IsoDep tag)
        {
            try
            {
                byte[] request = new byte[7];

                request[0] = 0xa2;
                request[1] = 0xad; //Status
                request[2] = 0x00;
                request[3] = 0x00;
                request[4] = 0x01;
                request[5] = 0x0d;
                request[6] = 0x03;

                if (DebugTxRx)
                    Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                var result = tag.Transceive(request);

                if (DebugTxRx)
                    Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                if (result != null && result.Length == 3)
                {
                    if (result[1] == 0x90 && result[2] == 0x00)
                    {
                        Debug.Log.Debug($"ReadStatus: resp: {BitConverter.ToString(result)}");

                        NFCComms.ST25MBStatus status = new NFCComms.ST25MBStatus();
                        status.HasHostMissMsg = (result[0] & 0x10) == 0x10;
                        status.HasHostPutMsg = (result[0] & 0x02) == 0x02;
                        status.HasRFPutMsg = (result[0] & 0x04) == 0x04;
                        status.HasRFMissMsg = (result[0] & 0x20) == 0x20;
                        status.MBEnabled = (result[0] & 0x01) == 0x01;

                        Response(status);
                    }
                    else
                    {
                        Response(null, "Request failed");
                    }
                }
                else
                {
                    Response(null, "Unexpected length");
                }
            }
            catch (TagLostException e)
            {
                Debug.Log.Debug($"ReadStatus: error: {e.Message}");
                Response(null, AppResources.NFCTagLost);
            }

            catch (System.Exception e)
            {
                Debug.Log.Debug($"ReadStatus: error: {e.Message}");
                Response(null, e.Message);
            }
            finally
            {
                // Runs after Response in every case, including failures, so the session is closed
                // even after an error.
                if(_invalidate_when_done)
                    session.InvalidateSession("Transfer finished");
            }
        }

        /// <summary>
        /// NfcV status read; unlike the IsoDep overload, a lost tag is reported with the exception
        /// message, since only the general catch exists here.
        /// </summary>
        public override void DoAction(NFCTagReaderSession session, Android.Nfc.Tech.NfcV tag)
        {
            try
            {
                byte[] request = new byte[4];

                request[0] = 0x02;
                request[1] = 0xad; //Status
                request[2] = 0x02;
                request[3] = 0x0d;

                if (DebugTxRx)
                    Debug.Log.Debug($"Tx: {BitConverter.ToString(request)}");

                var result = tag.Transceive(request);

                if (DebugTxRx)
                    Debug.Log.Debug($"Rx: {BitConverter.ToString(result)}");

                // The reply is a flag byte and the status byte; a non-zero flag reports "Request
                // failed" with no retry.
                if (result != null && result.Length == 2)
                {
                    if (result[0] == 0x00)
                    {
                        Debug.Log.Debug($"ReadStatus: resp: {BitConverter.ToString(result)}");

                        NFCComms.ST25MBStatus status = new NFCComms.ST25MBStatus();
                        status.HasHostMissMsg = (result[1] & 0x10) == 0x10;
                        status.HasHostPutMsg = (result[1] & 0x02) == 0x02;
                        status.HasRFPutMsg = (result[1] & 0x04) == 0x04;
                        status.HasRFMissMsg = (result[1] & 0x20) == 0x20;
                        status.MBEnabled = (result[1] & 0x01) == 0x01;

                        Response(status);
                    }
                    else
                    {
                        Response(null, "Request failed");
                    }
                }
                else
                {
                    Response(null, "Unexpected length");
                }
            }
            catch (System.Exception e)
            {
                Debug.Log.Debug($"ReadStatus: error: {e.Message}");
                Response(null, e.Message);
            }
            finally
            {
                if (_invalidate_when_done)
                    session.InvalidateSession("Transfer finished");
            }
        }

    }
}
