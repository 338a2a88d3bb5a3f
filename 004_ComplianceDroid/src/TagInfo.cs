using Android.Nfc.Tech;

namespace Compliance.Droid
{
    /// <summary>
    /// A tag in the field with the technologies found on it; a technology it lacks is null.
    /// </summary>
    public class TagInfo
    {
        public TagInfo(Android.Nfc.Tag tag)
        {
            androidTag = tag;
            IsoDep = IsoDep.Get(tag);
            NfcV = NfcV.Get(tag);
            Ndef = Ndef.Get(tag);
        }

        public Android.Nfc.Tag androidTag { get; }
        public IsoDep IsoDep { get; }
        public NfcV NfcV { get; }
        public Ndef Ndef { get; }

        public bool IsIsoDep => IsoDep != null;
        public bool IsNfcV => NfcV != null;

        /// <summary>
        /// True when the tag has a technology the mailbox is reached through (IsoDep or NfcV).
        /// </summary>
        public bool TechFound => IsIsoDep || IsNfcV;
    }
}
