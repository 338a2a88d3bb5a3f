// Stands in for a detector's Bluetooth LE side: it advertises its name and device type, checks the BLE PIN (its unlock code) each frame carries, and answers through the detector.
using System;
using System.Linq;
using System.Text;
using BLERadio;

namespace GasDetector
{
    /// <summary>
    /// The detector as a BLE peripheral. Its address is its device ID (command 0x05), its name
    /// its device name (0x17), its maker data its device type word (0x07). A frame written to it
    /// must end with the 4-byte PIN, the code of its unlock code (0x16); the frame without the PIN
    /// goes to the detector, and the reply comes back in notifications of at most
    /// NotificationSize bytes. A frame without the PIN, or with another, gets the error frame
    /// 0xFF, 5 (invalid PIN), command.
    /// </summary>
    public class DetectorRadio : IPeripheral
    {
        const byte STX = 2, ERROR = 0xFF, INVALID_PIN = 5;
        const byte DEVICE_ID = 0x05, DEVICE_TYPE = 0x07, UNLOCK_CODE = 0x16, DEVICE_NAME = 0x17;
        const int NotificationSize = 20;

        public DetectorRadio(Detector detector)
        {
            Detector = detector;
        }

        public Detector Detector { get; }

        public string Address => Text(Read(DEVICE_ID));
        public string Name => Text(Read(DEVICE_NAME));
        public byte[] ManufacturerData => Read(DEVICE_TYPE);

        /// <summary>The BLE PIN: the detector's unlock code as it stands now.</summary>
        public uint Pin => BitConverter.ToUInt32(Read(UNLOCK_CODE), 1);

        public event Action<byte[]> Notify;

        public void Write(byte[] data)
        {
            int length = data.Length > 2 ? data[2] : 0;
            byte[] reply;
            if (data.Length == length + 8 && BitConverter.ToUInt32(data, length + 4) == Pin)
                reply = Detector.Handle(data.Take(length + 4).ToArray());
            else if (data.Length == length + 4 || data.Length == length + 8)
                reply = Frame(ERROR, new[] { INVALID_PIN, data[1] });
            else
                reply = Detector.Handle(data);
            for (int i = 0; i < reply.Length; i += NotificationSize)
                Notify?.Invoke(reply.Skip(i).Take(NotificationSize).ToArray());
        }

        /// <summary>The stored data of a command, read through the detector; null when it has none.</summary>
        byte[] Read(byte cmd)
        {
            var reply = Detector.Handle(Frame(cmd, new byte[0]));
            return reply[1] == ERROR ? null : reply.Skip(3).Take(reply[2]).ToArray();
        }

        static string Text(byte[] data)
        {
            return data == null ? "" : Encoding.ASCII.GetString(data).TrimEnd('\0');
        }

        static byte[] Frame(byte cmd, byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = STX;
            frame[1] = cmd;
            frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            frame[frame.Length - 1] = (byte)frame.Take(frame.Length - 1).Sum(b => (int)b);
            return frame;
        }
    }
}
