/*
 * Reads a tag's NDEF message for the ST25 session flow. Both tag-technology overloads ignore their
 * tag argument and work on the session's tag. Each record with a payload is reported through
 * Response as "NDEF". A final "NDEFDone" response follows the read, including after a caught
 * failure.
 */
using ComplianceDebug;
using ComplianceInterfaces;

namespace Compliance.Droid
{
    public class NFCReadNDEF : NFCActionRequest
    {
        private bool _debug;

        public NFCReadNDEF(bool debug)
        {
            _debug = debug;
        }

        public override void DoAction(NFCTagReaderSession session, Android.Nfc.Tech.IsoDep tag)
        {
            DoAction(session);
        }
        public override void DoAction(NFCTagReaderSession session, Android.Nfc.Tech.NfcV tag)
        {
            DoAction(session);
        }
        private void DoAction(NFCTagReaderSession session)
        {
            Log.Debug("NDEF DoAction");
            try
            {
                session.Tag.Ndef.Connect();
                var message = session.Tag.Ndef.NdefMessage;

                // A tag with no NDEF message yields one response with null data.
                if(message == null)
                {
                    Response(null, "No NDEF Messages");
                }
                else
                {
                    foreach (var item in message.GetRecords())
                    {
                        // Records without a payload are only logged and are not reported.
                        if (item.GetPayload() == null)
                        {
                            Log.Debug("Message TNF: " + item.Tnf.ToString() + " payload: null");
                        }
                        else
                        {
                            Log.Debug("Message TNF: " + item.Tnf.ToString() + " payload: " + System.BitConverter.ToString(item.GetPayload()));
                            Response(item.GetPayload(), "NDEF");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure, including a failed connect, is reported as a null response carrying
                // the exception message, before the final done marker.
                Response(null, ex.Message);

            }
            finally
            {
                session.Tag.Ndef?.Close();
            }
            Response(null, "NDEFDone");

        }
    }



}
