// Stands in for the ST25 NFC-V tag in a detector: its mailbox passes the CommonComms frames between the phone and the detector, and it holds NDEF text.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Android.Nfc;

namespace GasDetector
{
    /// <summary>
    /// The tag's side of the radio link, on the Android stand-in's NFC adapter. NfcV frames are
    /// flags, command, then for the maker's own commands the maker code (0x02), the UID when the
    /// flags say addressed (0x20), and the parameters; a reply is a flag byte (0 done, 1 error with
    /// its code) and the data. The mailbox commands: 0xAA writes a message (length - 1, bytes),
    /// which the detector takes at once and answers with its own message; 0xAD 0x0D reads the
    /// mailbox status (enabled 0x01, host message 0x02, RF message 0x04, host message missed
    /// 0x10, RF message missed 0x20); 0xAB reads the message length - 1; 0xAC reads from an
    /// offset a count (- 1) of bytes, and the message is gone once its last byte is read.
    /// </summary>
    public class DetectorTag : ITagDevice
    {
        const string NfcV = "android.nfc.tech.NfcV", Ndef = "android.nfc.tech.Ndef";
        const byte ADDRESSED = 0x20, MAKER = 0x02;
        const byte WRITE_MESSAGE = 0xAA, READ_MESSAGE_LENGTH = 0xAB, READ_MESSAGE = 0xAC, READ_DYNAMIC_CONFIG = 0xAD;
        const byte MB_CTRL_DYN = 0x0D;
        const byte MB_EN = 0x01, HOST_PUT_MSG = 0x02, HOST_MISS_MSG = 0x10;
        const byte NOT_SUPPORTED = 0x01, UNKNOWN_ERROR = 0x0F, BLOCK_NOT_AVAILABLE = 0x10;

        readonly object _lock = new object();
        byte _status = MB_EN;
        byte[] _message;
        NdefMessage _ndef;
        bool _inField;

        public DetectorTag(Detector detector)
        {
            Detector = detector;
            Tag = new Tag(detector.Uid, new[] { NfcV, Ndef }, this);
            if (!string.IsNullOrEmpty(detector.NdefText))
                _ndef = new NdefMessage(new NdefRecord(NdefRecord.TnfMimeMedia, new byte[0], new byte[0], Encoding.ASCII.GetBytes(detector.NdefText)));
        }

        public Detector Detector { get; }
        public Tag Tag { get; }

        /// <summary>Whether the tag is in the phone's field; out of it every call throws TagLostException.</summary>
        public bool InField
        {
            get { lock (_lock) return _inField; }
            set { lock (_lock) _inField = value; }
        }

        /// <summary>Brings the detector to the phone.</summary>
        public void Enter(NfcAdapter adapter)
        {
            InField = true;
            adapter.TagEntered(Tag);
        }

        /// <summary>Takes the detector away.</summary>
        public void Leave(NfcAdapter adapter)
        {
            InField = false;
            adapter.TagLeft(Tag);
        }

        public void Connect(string tech)
        {
            lock (_lock)
            {
                CheckInField();
                if (tech != NfcV && tech != Ndef)
                    throw new IOException("Technology not supported: " + tech);
            }
        }

        public byte[] Transceive(string tech, byte[] data)
        {
            lock (_lock)
            {
                CheckInField();
                int at = 2;
                if (data.Length < 2 || (data[1] >= 0xA0 && (data.Length < 3 || data[2] != MAKER)))
                    throw new IOException("Transceive failed.");
                if (data[1] >= 0xA0)
                    at = 3;
                if ((data[0] & ADDRESSED) != 0)
                {
                    // A frame for another tag, or cut short, gets no answer.
                    if (data.Length < at + 8 || !data.Skip(at).Take(8).SequenceEqual(Detector.Uid))
                        throw new IOException("Transceive failed.");
                    at += 8;
                }
                var parameters = data.Skip(at).ToArray();

                switch (data[1])
                {
                    case READ_DYNAMIC_CONFIG:
                        if (parameters.Length != 1 || parameters[0] != MB_CTRL_DYN)
                            return Error(BLOCK_NOT_AVAILABLE);
                        return new byte[] { 0, _status };
                    case WRITE_MESSAGE:
                        if (parameters.Length < 2 || parameters.Length != parameters[0] + 2)
                            return Error(UNKNOWN_ERROR);
                        if (_message != null)
                            _status |= HOST_MISS_MSG;
                        _message = Detector.Handle(parameters.Skip(1).ToArray());
                        _status |= HOST_PUT_MSG;
                        return new byte[] { 0 };
                    case READ_MESSAGE_LENGTH:
                        if (_message == null)
                            return Error(UNKNOWN_ERROR);
                        return new byte[] { 0, (byte)(_message.Length - 1) };
                    case READ_MESSAGE:
                        if (_message == null || parameters.Length != 2 || parameters[0] + parameters[1] + 1 > _message.Length)
                            return Error(UNKNOWN_ERROR);
                        int offset = parameters[0], count = parameters[1] + 1;
                        var reply = new byte[] { 0 }.Concat(_message.Skip(offset).Take(count)).ToArray();
                        if (offset + count == _message.Length)
                        {
                            _message = null;
                            _status = (byte)(_status & ~HOST_PUT_MSG);
                        }
                        return reply;
                    default:
                        return Error(NOT_SUPPORTED);
                }
            }
        }

        public NdefMessage ReadNdef()
        {
            lock (_lock)
            {
                CheckInField();
                return _ndef;
            }
        }

        public void WriteNdef(NdefMessage message)
        {
            lock (_lock)
            {
                CheckInField();
                _ndef = message;
            }
        }

        void CheckInField()
        {
            if (!_inField)
                throw new TagLostException();
        }

        static byte[] Error(byte code)
        {
            return new byte[] { 0x01, code };
        }
    }
}
