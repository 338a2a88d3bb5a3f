// Stands in for Android.Nfc and Android.Nfc.Tech: the NFC adapter dispatching tags, and the tag technologies handing their bytes to a device stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Nfc
{
    /// <summary>
    /// The tag's side of the radio link, played by a device stand-in. Each call throws
    /// TagLostException when the tag is no longer in the field.
    /// </summary>
    public interface ITagDevice
    {
        /// <summary>Opens the technology (a name from Tag.GetTechList()).</summary>
        void Connect(string tech);

        /// <summary>Sends a raw command frame through the technology and returns the tag's reply.</summary>
        byte[] Transceive(string tech, byte[] data);

        /// <summary>The NDEF message stored on the tag, or null.</summary>
        NdefMessage ReadNdef();

        void WriteNdef(NdefMessage message);
    }

    public class Tag : Java.Lang.Object
    {
        readonly byte[] _id;
        readonly string[] _techList;

        /// <summary>A tag as a device stand-in presents it; techList holds names such as "android.nfc.tech.NfcV".</summary>
        public Tag(byte[] id, string[] techList, ITagDevice device)
        {
            _id = (byte[])id.Clone();
            _techList = (string[])techList.Clone();
            Device = device;
        }

        internal ITagDevice Device { get; }

        public byte[] GetId() => (byte[])_id.Clone();

        public string[] GetTechList() => (string[])_techList.Clone();
    }

    public class TagLostException : System.IO.IOException
    {
        public TagLostException() : base("Tag was lost.")
        {
        }

        public TagLostException(string message) : base(message)
        {
        }
    }

    [Flags]
    public enum NfcReaderFlags
    {
        NfcA = 0x1,
        NfcB = 0x2,
        NfcF = 0x4,
        NfcV = 0x8,
        SkipNdefCheck = 0x80,
    }

    public class NfcManager : Java.Lang.Object
    {
        readonly NfcAdapter _adapter = new NfcAdapter();

        internal NfcManager()
        {
        }

        public NfcAdapter DefaultAdapter => _adapter;
    }

    /// <summary>
    /// Hands the tags that come into the field to the app: to the reader-mode callback when one is
    /// set, otherwise as an intent through foreground dispatch. A device stand-in reports its tag
    /// with TagEntered and TagLeft.
    /// </summary>
    public class NfcAdapter : Java.Lang.Object
    {
        public const string ExtraTag = "android.nfc.extra.TAG";

        public interface IReaderCallback
        {
            void OnTagDiscovered(Tag tag);
        }

        public interface IOnTagRemovedListener
        {
            void OnTagRemoved();
        }

        static readonly (NfcReaderFlags flag, string tech)[] _readerTechs =
        {
            (NfcReaderFlags.NfcA, "android.nfc.tech.NfcA"),
            (NfcReaderFlags.NfcB, "android.nfc.tech.NfcB"),
            (NfcReaderFlags.NfcF, "android.nfc.tech.NfcF"),
            (NfcReaderFlags.NfcV, "android.nfc.tech.NfcV"),
        };

        readonly object _lock = new object();
        IReaderCallback _readerCallback;
        NfcReaderFlags _readerFlags;
        PendingIntent _dispatchIntent;
        readonly HashSet<string> _present = new HashSet<string>();
        readonly Dictionary<string, (int debounceMs, IOnTagRemovedListener listener, Handler handler, int generation)> _ignored = new Dictionary<string, (int, IOnTagRemovedListener, Handler, int)>();
        int _generation;

        internal NfcAdapter()
        {
        }

        public void EnableReaderMode(Activity activity, IReaderCallback callback, NfcReaderFlags flags, Bundle extras)
        {
            lock (_lock)
            {
                _readerCallback = callback;
                _readerFlags = flags;
            }
        }

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists)
        {
            lock (_lock) _dispatchIntent = intent;
        }

        public void DisableForegroundDispatch(Activity activity)
        {
            lock (_lock) _dispatchIntent = null;
        }

        /// <summary>
        /// Stops dispatching this tag until it has been out of the field for debounceMs; then calls
        /// the listener (through the handler when one is given).
        /// </summary>
        public bool Ignore(Tag tag, int debounceMs, IOnTagRemovedListener tagRemovedListener, Handler handler)
        {
            string id = Convert.ToHexString(tag.GetId());
            bool present;
            lock (_lock)
            {
                _ignored[id] = (debounceMs, tagRemovedListener, handler, ++_generation);
                present = _present.Contains(id);
            }
            if (!present)
                ScheduleRemoved(id);
            return true;
        }

        /// <summary>Device side: the tag has come into the field.</summary>
        public void TagEntered(Tag tag)
        {
            string id = Convert.ToHexString(tag.GetId());
            IReaderCallback callback;
            PendingIntent dispatch;
            lock (_lock)
            {
                _present.Add(id);
                if (_ignored.TryGetValue(id, out var ignore))
                {
                    // Back in the field before the debounce ran out: still ignored.
                    _ignored[id] = (ignore.debounceMs, ignore.listener, ignore.handler, ++_generation);
                    return;
                }
                callback = _readerCallback;
                dispatch = _dispatchIntent;
                if (callback != null && !_readerTechs.Any(t => (_readerFlags & t.flag) != 0 && tag.GetTechList().Contains(t.tech)))
                    return;
            }
            if (callback != null)
            {
                // Reader-mode callbacks come on a binder thread, not the main thread.
                Task.Run(() => callback.OnTagDiscovered(tag));
            }
            else if (dispatch != null)
            {
                var intent = new Intent(dispatch.Intent);
                intent.PutExtra(ExtraTag, tag);
                AndroidHost.StartActivity(intent);
            }
        }

        /// <summary>Device side: the tag has left the field.</summary>
        public void TagLeft(Tag tag)
        {
            string id = Convert.ToHexString(tag.GetId());
            lock (_lock) _present.Remove(id);
            ScheduleRemoved(id);
        }

        void ScheduleRemoved(string id)
        {
            (int debounceMs, IOnTagRemovedListener listener, Handler handler, int generation) ignore;
            lock (_lock)
            {
                if (!_ignored.TryGetValue(id, out ignore))
                    return;
            }
            Task.Delay(ignore.debounceMs).ContinueWith(_ =>
            {
                lock (_lock)
                {
                    if (_present.Contains(id) || !_ignored.TryGetValue(id, out var now) || now.generation != ignore.generation)
                        return;
                    _ignored.Remove(id);
                }
                if (ignore.listener == null)
                    return;
                if (ignore.handler != null)
                    ignore.handler.Post(ignore.listener.OnTagRemoved);
                else
                    ignore.listener.OnTagRemoved();
            });
        }
    }

    public class NdefRecord : Java.Lang.Object
    {
        public const short TnfMimeMedia = 2;

        readonly byte[] _type;
        readonly byte[] _id;
        readonly byte[] _payload;

        public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            Tnf = tnf;
            _type = type ?? new byte[0];
            _id = id ?? new byte[0];
            _payload = payload ?? new byte[0];
        }

        public short Tnf { get; }

        public byte[] GetPayload() => (byte[])_payload.Clone();
    }

    public class NdefMessage : Java.Lang.Object
    {
        readonly NdefRecord[] _records;

        public NdefMessage(params NdefRecord[] records)
        {
            if (records == null || records.Length == 0)
                throw new ArgumentException("An NDEF message needs at least one record.");
            _records = (NdefRecord[])records.Clone();
        }

        public NdefRecord[] GetRecords() => (NdefRecord[])_records.Clone();
    }
}

namespace Android.Nfc.Tech
{
    /// <summary>One technology of a tag; its calls go to the tag's device.</summary>
    public abstract class BasicTagTechnology : Java.Lang.Object
    {
        readonly string _tech;

        private protected BasicTagTechnology(Tag tag, string tech)
        {
            Tag = tag;
            _tech = tech;
        }

        public Tag Tag { get; }

        public bool IsConnected { get; private set; }

        private protected static bool Has(Tag tag, string tech) => tag != null && tag.GetTechList().Contains(tech);

        public void Connect()
        {
            Tag.Device.Connect(_tech);
            IsConnected = true;
        }

        public void Close()
        {
            IsConnected = false;
        }

        private protected byte[] DoTransceive(byte[] data)
        {
            if (!IsConnected)
                throw new System.IO.IOException("Not connected.");
            return Tag.Device.Transceive(_tech, data);
        }

        private protected ITagDevice Device
        {
            get
            {
                if (!IsConnected)
                    throw new System.IO.IOException("Not connected.");
                return Tag.Device;
            }
        }
    }

    public sealed class IsoDep : BasicTagTechnology
    {
        const string Name = "android.nfc.tech.IsoDep";

        IsoDep(Tag tag) : base(tag, Name)
        {
        }

        /// <summary>The tag's IsoDep technology, or null when it has none.</summary>
        public static IsoDep Get(Tag tag) => Has(tag, Name) ? new IsoDep(tag) : null;

        public byte[] Transceive(byte[] data) => DoTransceive(data);
    }

    public sealed class NfcV : BasicTagTechnology
    {
        const string Name = "android.nfc.tech.NfcV";

        NfcV(Tag tag) : base(tag, Name)
        {
        }

        /// <summary>The tag's NfcV technology, or null when it has none.</summary>
        public static NfcV Get(Tag tag) => Has(tag, Name) ? new NfcV(tag) : null;

        public byte[] Transceive(byte[] data) => DoTransceive(data);
    }

    public sealed class Ndef : BasicTagTechnology
    {
        const string Name = "android.nfc.tech.Ndef";

        Ndef(Tag tag) : base(tag, Name)
        {
        }

        /// <summary>The tag's NDEF technology, or null when it has none.</summary>
        public static Ndef Get(Tag tag) => Has(tag, Name) ? new Ndef(tag) : null;

        /// <summary>The NDEF message stored on the tag, or null when it holds none.</summary>
        public NdefMessage NdefMessage => Device.ReadNdef();

        public void WriteNdefMessage(NdefMessage msg) => Device.WriteNdef(msg);
    }
}
