using System;

namespace Compliance.Droid
{
    public delegate void HandleTagArrived(NFCTagReaderSession session);
    public delegate void HandleTagDeparted(NFCTagReaderSession session, string reason);
    public delegate void HandleTagFinished(NFCTagReaderSession session, string reason);

    /// <summary>
    /// Follows the owner's tag for one scan: TagArrived when the owner gets a tag, TagDeparted when
    /// it loses it, TagFinished when a request ends the session. Dispose stops following.
    /// </summary>
    public class NFCTagReaderSession : IDisposable
    {
        readonly ST25 _owner;

        public NFCTagReaderSession(ST25 owner)
        {
            _owner = owner;
            _owner.ST25Arrived += Owner_ST25Arrived;
            _owner.ST25Departed += Owner_ST25Departed;
            // Taken once following, so a tag that arrives while the session is made is not missed.
            Tag = _owner.TagInfo;
        }

        public TagInfo Tag { get; private set; }

        public event HandleTagArrived TagArrived;
        public event HandleTagDeparted TagDeparted;
        public event HandleTagFinished TagFinished;

        void Owner_ST25Arrived()
        {
            Tag = _owner.TagInfo;
            TagArrived?.Invoke(this);
        }

        void Owner_ST25Departed()
        {
            TagDeparted?.Invoke(this, "Tag departed");
        }

        public void InvalidateSession(string reason)
        {
            TagFinished?.Invoke(this, reason);
        }

        public void Dispose()
        {
            _owner.ST25Arrived -= Owner_ST25Arrived;
            _owner.ST25Departed -= Owner_ST25Departed;
        }
    }
}
