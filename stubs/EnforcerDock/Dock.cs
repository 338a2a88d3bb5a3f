// Stands in for the Enforcer docking unit behind its USB-serial chip: it answers the USBComms frames from its own state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Hardware.Usb;
using Android.Nfc;
using GasDetector;

namespace EnforcerDock
{
    /// <summary>
    /// The dock's side of the USB link. Frames are STX (2), command, length, data, then the low 8
    /// bits of the sum of all earlier bytes; each frame is answered with a frame of the same command
    /// (an error frame, command 0xFF with code and command, when it cannot be). Its state is what a
    /// test sets (lid, gauges, battery, fault bits, the detector's alarm) and what commands set
    /// (valves, pump, LEDs, coil, serial number, firmware). A detector put in the dock is in the
    /// phone's NFC field while the device coil is on.
    /// </summary>
    public class Dock : IUsbDeviceIo
    {
        const byte SERIAL_NUMBER = 0x01, DEVICE_TYPE = 0x07, VERSIONS = 0x09, VALVES = 48;
        const byte LID = 0x31, SENSORS = 0x32, FLOW = 0x33, PUMP = 0x34, PRESSURES = 0x35, LEDS = 0x36, COIL = 0x37;
        const byte POWER = 0x38, SYSTEM_STATE = 0x39, ALARM_TEST = 0x3A, ALARM_TEST_END = 0x3B, RESET = 0x3C;
        const byte END_UPGRADE = 103, UPGRADE_DATA = 104, START_UPGRADE = 105, ERROR = 0xFF;
        const byte UNRECOGNISED = 1, CSUM_FAIL = 2, INVALID_LENGTH = 4, CRC_FAILED = 6;
        const byte DEVICE_COIL = 0;

        readonly object _lock = new object();
        readonly List<byte> _fromHost = new List<byte>();
        readonly List<byte> _toHost = new List<byte>();
        readonly Random _random = new Random();
        byte[] _serial = new byte[16];
        ushort _crc;
        bool _upgrading;
        List<byte> _image;
        readonly object _reachLock = new object();
        DetectorTag _docked;
        NfcAdapter _adapter;

        /// <param name="bigEndian">Sends and reads its 16- and 24-bit values high byte first.</param>
        public Dock(bool bigEndian = false)
        {
            BigEndian = bigEndian;
            SerialNumber = "ENF000123";
            // An FTDI FT232R USB-serial chip.
            Device = new UsbDevice("/dev/bus/usb/001/002", 0x0403, 0x6001, UsbClass.PerInterface, this);
        }

        public UsbDevice Device { get; }
        public bool BigEndian { get; }

        /// <summary>False makes the dock take frames without answering, as a hung unit.</summary>
        public bool Answering { get; set; } = true;

        public string SerialNumber
        {
            get { lock (_lock) return Encoding.ASCII.GetString(_serial).TrimEnd('\0'); }
            set { lock (_lock) _serial = Encoding.ASCII.GetBytes(value.PadRight(16, '\0').Substring(0, 16)); }
        }

        public byte Model { get; set; } = 1;
        public string Firmware { get; set; } = "0.45";
        public string Bootloader { get; set; } = "0.10";

        public bool LidShut { get; set; }
        public byte Light { get; set; }
        public ushort Mic { get; set; }

        /// <summary>
        /// Raw gauge readings: fresh air, then the inlets; 0xFFFF is a gauge that is not fitted.
        /// </summary>
        public ushort[] Pressures { get; } = { 376, 376, 376 };

        /// <summary>External power, battery present, battery charging, phone charging (bits 0 to 3).</summary>
        public byte PowerStatus { get; set; } = 0x03;
        public byte BatteryLevel { get; set; } = 100;
        public byte Availability { get; set; }
        public byte Faults { get; set; }

        /// <summary>Bit 0 fresh air, bits 1 to 4 the inlets.</summary>
        public byte InletValves { get; private set; }
        public byte OutletValves { get; private set; }
        public byte PumpSpeed { get; private set; }

        /// <summary>System, then bottles 1 to 3: state in the high nibble, colour in the low one.</summary>
        public byte[] Leds { get; } = new byte[4];
        public byte Brightness { get; private set; }
        public byte Coil { get; private set; }

        /// <summary>The alarm of the detector in the dock, as its microphone, vibration and light sensors take it.</summary>
        public ushort BuzzerFrequency { get; set; }
        public ushort BuzzerAmplitude { get; set; }
        public ushort VibratorFrequency { get; set; }
        public ushort VibratorAmplitude { get; set; }
        public ushort AlarmLight { get; set; }
        public ushort AlarmLightPulses { get; set; }
        public bool AlarmTestRunning { get; private set; }
        ushort _minLight, _f0Min, _f0Max, _f1Min, _f1Max;

        /// <summary>Puts a detector in the dock, where the device coil reaches its tag.</summary>
        public void Put(DetectorTag detector, NfcAdapter adapter)
        {
            lock (_reachLock)
            {
                _docked = detector;
                _adapter = adapter;
            }
            Reach();
        }

        /// <summary>Lifts the detector out of the dock.</summary>
        public void Lift()
        {
            lock (_reachLock)
            {
                if (_docked?.InField == true)
                    _docked.Leave(_adapter);
                _docked = null;
            }
        }

        public DetectorTag Docked
        {
            get { lock (_reachLock) return _docked; }
        }

        /// <summary>Brings the docked detector's tag into the field or out of it as the coil now stands.</summary>
        void Reach()
        {
            lock (_reachLock)
            {
                bool reached = Coil == DEVICE_COIL;
                if (_docked == null || _docked.InField == reached)
                    return;
                if (reached)
                    _docked.Enter(_adapter);
                else
                    _docked.Leave(_adapter);
            }
        }

        /// <summary>The firmware blocks of the last upgrade, in the order received.</summary>
        public List<byte[]> FirmwareBlocks { get; } = new List<byte[]>();

        /// <summary>
        /// With the pump on and an inlet open air flows; with every inlet shut the pump pulls a
        /// vacuum and draws twice the current.
        /// </summary>
        bool Blocked => PumpSpeed > 0 && InletValves == 0;
        ushort Flow => (ushort)(PumpSpeed > 0 && InletValves != 0 ? PumpSpeed * 10 : 0);
        int Vacuum => PumpSpeed * (Blocked ? 6400 : 640);
        ushort Current => (ushort)(PumpSpeed * (Blocked ? 6 : 3));

        public int Transfer(UsbAddressing direction, byte[] buffer, int length, int timeout)
        {
            lock (_lock)
            {
                if (direction == UsbAddressing.Out)
                {
                    _fromHost.AddRange(buffer.Take(length));
                    while (TakeFrame(out var frame))
                    {
                        if (Answering)
                            _toHost.AddRange(Answer(frame));
                    }
                    Reach();
                    Monitor.PulseAll(_lock);
                    return length;
                }

                if (_toHost.Count == 0)
                    Monitor.Wait(_lock, timeout);
                if (_toHost.Count == 0)
                    return -1;
                int count = Math.Min(length, _toHost.Count);
                _toHost.CopyTo(0, buffer, 0, count);
                _toHost.RemoveRange(0, count);
                return count;
            }
        }

        bool TakeFrame(out byte[] frame)
        {
            frame = null;
            int start = _fromHost.IndexOf(2);
            if (start < 0)
            {
                _fromHost.Clear();
                return false;
            }
            _fromHost.RemoveRange(0, start);
            if (_fromHost.Count < 4 || _fromHost.Count < _fromHost[2] + 4)
                return false;
            frame = _fromHost.GetRange(0, _fromHost[2] + 4).ToArray();
            _fromHost.RemoveRange(0, frame.Length);
            return true;
        }

        byte[] Answer(byte[] frame)
        {
            byte cmd = frame[1];
            var data = frame.Skip(3).Take(frame[2]).ToArray();
            if (frame[frame.Length - 1] != Sum(frame, frame.Length - 1))
                return Error(CSUM_FAIL, cmd);

            switch (cmd)
            {
                case SERIAL_NUMBER:
                    if (data.Length == 16)
                        _serial = data;
                    return Frame(cmd, _serial);
                case DEVICE_TYPE:
                    return Frame(cmd, Word((ushort)(Model << 8 | 0x80)));
                case VERSIONS:
                    return Frame(cmd, Encoding.ASCII.GetBytes(Firmware + "," + Bootloader));
                case VALVES:
                    if (data.Length == 2)
                    {
                        InletValves = data[0];
                        OutletValves = data[1];
                    }
                    return Frame(cmd, InletValves, OutletValves);
                case LID:
                    return Frame(cmd, (byte)(LidShut ? 1 : 0));
                case SENSORS:
                    return Frame(cmd, new byte[] { (byte)(LidShut ? 1 : 0), Light }.Concat(Word(Mic)).ToArray());
                case FLOW:
                    var vacuum = new[] { (byte)(Vacuum >> 16), (byte)(Vacuum >> 8), (byte)Vacuum };
                    return Frame(cmd, (BigEndian ? vacuum : Enumerable.Reverse(vacuum).ToArray()).Concat(Word(Flow)).ToArray());
                case PUMP:
                    if (data.Length == 1)
                        PumpSpeed = Math.Min(data[0], (byte)100);
                    return Frame(cmd, Word(Current).Concat(new[] { PumpSpeed }).ToArray());
                case PRESSURES:
                    return Frame(cmd, Pressures.SelectMany(p => new[] { (byte)(p == 0xFFFF ? 255 : 1) }.Concat(Word(p))).ToArray());
                case LEDS:
                    if (data.Length == 5)
                    {
                        Array.Copy(data, Leds, 4);
                        Brightness = data[4];
                    }
                    return Frame(cmd, Leds.Concat(new[] { Brightness }).ToArray());
                case COIL:
                    if (data.Length == 1)
                        Coil = data[0];
                    return Frame(cmd, Coil);
                case POWER:
                    return Frame(cmd, PowerStatus, BatteryLevel);
                case SYSTEM_STATE:
                    return Frame(cmd, PowerStatus, Availability, Faults);
                case ALARM_TEST:
                    return StartAlarmTest(cmd, data);
                case ALARM_TEST_END:
                    return EndAlarmTest(cmd);
                case RESET:
                    InletValves = OutletValves = PumpSpeed = Coil = 0;
                    Array.Clear(Leds, 0, Leds.Length);
                    AlarmTestRunning = _upgrading = false;
                    return Frame(cmd);
                case START_UPGRADE:
                    _crc = (ushort)_random.Next(1, 0x10000);
                    _image = new List<byte>();
                    FirmwareBlocks.Clear();
                    _upgrading = true;
                    return Frame(cmd, Word(_crc));
                case UPGRADE_DATA:
                    if (!_upgrading)
                        return Error(UNRECOGNISED, cmd);
                    _crc = Crc(_crc, data);
                    _image.AddRange(data);
                    FirmwareBlocks.Add(data);
                    return Frame(cmd, Word(_crc));
                case END_UPGRADE:
                    return EndUpgrade(cmd, data);
                default:
                    return Error(UNRECOGNISED, cmd);
            }
        }

        /// <summary>Thresholds: minimum light, then the two frequency bands, low byte first.</summary>
        byte[] StartAlarmTest(byte cmd, byte[] data)
        {
            if (data.Length != 10)
                return Error(INVALID_LENGTH, cmd);
            _minLight = BitConverter.ToUInt16(data, 0);
            _f0Min = BitConverter.ToUInt16(data, 2);
            _f0Max = BitConverter.ToUInt16(data, 4);
            _f1Min = BitConverter.ToUInt16(data, 6);
            _f1Max = BitConverter.ToUInt16(data, 8);
            AlarmTestRunning = true;
            return Frame(cmd);
        }

        /// <summary>
        /// Band 0 finds the vibrator and band 1 the buzzer when their frequency lies in the band;
        /// light pulses count only above the minimum light. Values go low byte first.
        /// </summary>
        byte[] EndAlarmTest(byte cmd)
        {
            bool ran = AlarmTestRunning;
            AlarmTestRunning = false;
            bool vibrator = ran && VibratorFrequency >= _f0Min && VibratorFrequency <= _f0Max;
            bool buzzer = ran && BuzzerFrequency >= _f1Min && BuzzerFrequency <= _f1Max;
            bool light = ran && AlarmLight >= _minLight;
            var values = new ushort[]
            {
                vibrator ? VibratorFrequency : (ushort)0, vibrator ? VibratorAmplitude : (ushort)0,
                buzzer ? BuzzerFrequency : (ushort)0, buzzer ? BuzzerAmplitude : (ushort)0,
                light ? AlarmLightPulses : (ushort)0, 0,
                0, ran ? AlarmLight : (ushort)0,
            };
            return Frame(cmd, values.SelectMany(BitConverter.GetBytes).ToArray());
        }

        /// <summary>
        /// The secret is the image CRC continued over the serial number; the new firmware names its
        /// version on its first line.
        /// </summary>
        byte[] EndUpgrade(byte cmd, byte[] data)
        {
            if (!_upgrading)
                return Error(UNRECOGNISED, cmd);
            if (data.Length != 2)
                return Error(INVALID_LENGTH, cmd);
            ushort secret = BigEndian ? (ushort)(data[0] << 8 | data[1]) : (ushort)(data[1] << 8 | data[0]);
            if (secret != Crc(_crc, _serial))
                return Error(CRC_FAILED, cmd);
            _upgrading = false;
            int end = _image.IndexOf((byte)'\n');
            if (end > 0)
                Firmware = Encoding.ASCII.GetString(_image.GetRange(0, end).ToArray()).Trim();
            return Frame(cmd, Encoding.ASCII.GetBytes(Firmware + "," + Bootloader));
        }

        static ushort Crc(ushort crc, IEnumerable<byte> data)
        {
            foreach (var b in data)
            {
                crc = (ushort)((crc >> 8) | (crc << 8));
                crc ^= b;
                crc ^= (ushort)((crc & 0xFF) >> 4);
                crc ^= (ushort)(crc << 12);
                crc ^= (ushort)((crc & 0xFF) << 5);
            }
            return crc;
        }

        byte[] Word(ushort value)
        {
            return BigEndian ? new[] { (byte)(value >> 8), (byte)value } : new[] { (byte)value, (byte)(value >> 8) };
        }

        static byte[] Error(byte code, byte cmd)
        {
            return Frame(ERROR, code, cmd);
        }

        static byte[] Frame(byte cmd, params byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = 2;
            frame[1] = cmd;
            frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            frame[frame.Length - 1] = Sum(frame, frame.Length - 1);
            return frame;
        }

        static byte Sum(byte[] frame, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
                sum += frame[i];
            return (byte)sum;
        }
    }
}
