using Android.Nfc.Tech;
using NFCComms;

namespace Compliance.Droid
{
    public delegate void HandleActionResponse(object response, string error);

    /// <summary>
    /// One job for ST25 to run on a tag once it is there; results go out through ActionResponse.
    /// </summary>
    public abstract class NFCActionRequest
    {
        public event HandleActionResponse ActionResponse;
        public event HandleProgressUpdate ProgressUpdate;

        public abstract void DoAction(NFCTagReaderSession session, IsoDep tag);
        public abstract void DoAction(NFCTagReaderSession session, NfcV tag);

        public virtual void Response(object response, string error)
        {
            ActionResponse?.Invoke(response, error);
        }

        /// <summary>
        /// A result without an error: the error text is empty.
        /// </summary>
        public void Response(object response)
        {
            Response(response, "");
        }

        protected void Progress(double progress, string message)
        {
            ProgressUpdate?.Invoke(progress, message);
        }
    }
}
