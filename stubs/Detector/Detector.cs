// Stands in for a gas detector (PDMPRO, SST1 or SST4) on its CommonComms link: frames in, frames out, answered from its own state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GasDetector
{
    /// <summary>
    /// The detector's side of the CommonComms link, whatever carries the frames (the ST25 mailbox,
    /// later BLE). A frame is STX (2), command, length, data, the low 8 bits of the sum of all
    /// earlier bytes, then an optional 4-byte PIN. A request with no data, or with only its key
    /// (the sensor number of a sensor setting), reads what is stored for the command; a request
    /// with more data is a write, which is kept and answered with what is now stored. Snapshots are
    /// put together from the stored parts; the clock, the bump and calibration runs, the
    /// event-log pages, clearing the data log and a firmware upgrade are the detector's own. A
    /// fault is answered with an error frame: command 0xFF, code, command.
    /// </summary>
    public class Detector
    {
        /// <summary>Names the data file of the detector the start program puts in reach.</summary>
        public const string EnvironmentVariable = "COMPLIANCE_DETECTOR";

        const byte STX = 2, ERROR = 0xFF;
        const byte UNRECOGNISED = 1, CSUM_FAIL = 2, INVALID_LENGTH = 4, INVALID_PIN = 5;
        const byte SENSOR_CONFIG = 0x03, RTC = 0x08, SERVICE_INFORMATION = 0x0E, BUMP_CONTROL = 17;
        const byte SNAPSHOT0 = 32, SNAPSHOT1 = 33, SENSOR_SNAPSHOT = 34, TEMPERATURES = 37, CLEAR_LOG = 41, CAL_CONTROL = 45;
        const byte VERSION_NUMBERS = 0x09;

        /// <summary>
        /// Snapshot0's parts in wire order: device type, device ID, serial number, clock,
        /// compliance, the sensor count (0 here), cloud, location, cal/bump state, versions,
        /// hibernate state, user ID.
        /// </summary>
        static readonly byte[] Snapshot0Parts = { 0x07, 0x05, 0x01, RTC, 0x0A, 0, 0x0F, 0x02, 0x0C, 0x09, 0x27, 0x28 };

        /// <summary>Polls a bump or calibration run takes to finish.</summary>
        const int RunPolls = 3;

        static readonly DateTime Epoch = new DateTime(2010, 1, 1);

        readonly object _lock = new object();
        readonly Dictionary<string, byte[]> _stored = new Dictionary<string, byte[]>();
        readonly Dictionary<byte, int> _keyBytes = new Dictionary<byte, int>();
        readonly List<byte[]> _events = new List<byte[]>();
        byte? _eventCommand;
        int _eventKeyBytes, _eventsPerPage, _eventSize;
        bool _fullPages;
        double _clockOffset;
        byte _bumpControl, _bumpMap, _bumpResult;
        int _bumpPolls;
        ushort[] _bumpTargets = new ushort[0];
        byte _freshAirMap, _zeroMap, _spanMap, _zeroResult, _spanResult, _calSequence, _calCounter;
        ushort[] _zeroTargets = new ushort[0], _spanTargets = new ushort[0];
        readonly List<string> _logCommands = new List<string>();
        readonly Dictionary<string, byte[]> _emptyLog = new Dictionary<string, byte[]>();
        byte? _startUpgrade, _upgradeBlock, _finishUpgrade;
        List<byte> _image;

        Detector()
        {
        }

        public string Model { get; private set; }

        /// <summary>The UID of the detector's NFC tag.</summary>
        public byte[] Uid { get; private set; }

        /// <summary>The NFC PIN checked against a frame that carries one; null for none.</summary>
        public int? Pin { get; set; }

        public int Sensors { get; private set; }

        /// <summary>Sensors (a bit each) that no longer respond to gas: a bump or calibration run fails them.</summary>
        public byte FailedSensors { get; set; }

        /// <summary>The NDEF text the tag holds at first.</summary>
        public string NdefText { get; private set; }

        /// <summary>The detector's own clock: the host's, moved by what was last written to it.</summary>
        public DateTime Clock
        {
            get { lock (_lock) return DateTime.Now.AddSeconds(_clockOffset); }
        }

        /// <summary>
        /// Reads a data file: model, uid, sensors, optional pin, clockOffset (seconds), ndef and
        /// failedSensors, keyBytes (command to the number of key bytes its requests lead with),
        /// commands (stored payloads in hex under "CC" or "CC/KK", command and key), eventLog (the
        /// page command, its key bytes, records per page and record size, whether short pages are
        /// filled with empty records, and the records in hex), log (the commands whose stored
        /// payloads hold the data log, and what an emptied log answers) and firmware (the start,
        /// block and finish commands of an upgrade). Comments are allowed.
        /// </summary>
        public static Detector Load(string path)
        {
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            using (var document = JsonDocument.Parse(File.ReadAllText(path), options))
            {
                var root = document.RootElement;
                var detector = new Detector
                {
                    Model = root.GetProperty("model").GetString(),
                    Uid = Hex(root.GetProperty("uid").GetString()),
                    Sensors = root.GetProperty("sensors").GetInt32(),
                };
                if (root.TryGetProperty("pin", out var pin) && pin.ValueKind == JsonValueKind.Number)
                    detector.Pin = pin.GetInt32();
                if (root.TryGetProperty("clockOffset", out var offset))
                    detector._clockOffset = offset.GetDouble();
                if (root.TryGetProperty("ndef", out var ndef))
                    detector.NdefText = ndef.GetString();
                if (root.TryGetProperty("failedSensors", out var failed))
                    detector.FailedSensors = failed.GetByte();
                if (root.TryGetProperty("keyBytes", out var keys))
                {
                    foreach (var key in keys.EnumerateObject())
                        detector._keyBytes[Convert.ToByte(key.Name, 16)] = key.Value.GetInt32();
                }
                foreach (var command in root.GetProperty("commands").EnumerateObject())
                    detector._stored[command.Name.ToUpperInvariant()] = Hex(command.Value.GetString());
                if (root.TryGetProperty("eventLog", out var log))
                {
                    detector._eventCommand = Convert.ToByte(log.GetProperty("command").GetString(), 16);
                    detector._eventKeyBytes = log.GetProperty("keyBytes").GetInt32();
                    detector._eventsPerPage = log.GetProperty("perPage").GetInt32();
                    detector._eventSize = log.GetProperty("recordSize").GetInt32();
                    detector._fullPages = log.GetProperty("fullPages").GetBoolean();
                    foreach (var record in log.GetProperty("records").EnumerateArray())
                        detector._events.Add(Hex(record.GetString()));
                }
                if (root.TryGetProperty("log", out var dataLog))
                {
                    foreach (var command in dataLog.GetProperty("commands").EnumerateArray())
                        detector._logCommands.Add(command.GetString().ToUpperInvariant());
                    foreach (var command in dataLog.GetProperty("empty").EnumerateObject())
                        detector._emptyLog[command.Name.ToUpperInvariant()] = Hex(command.Value.GetString());
                }
                if (root.TryGetProperty("firmware", out var firmware))
                {
                    detector._startUpgrade = Convert.ToByte(firmware.GetProperty("start").GetString(), 16);
                    detector._upgradeBlock = Convert.ToByte(firmware.GetProperty("block").GetString(), 16);
                    detector._finishUpgrade = Convert.ToByte(firmware.GetProperty("finish").GetString(), 16);
                }
                return detector;
            }
        }

        /// <summary>
        /// The detector whose data file COMPLIANCE_DETECTOR names (a path, or a name under data/
        /// beside this assembly, such as "sst4"), or null when it is not set.
        /// </summary>
        public static Detector FromEnvironment()
        {
            string name = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(name))
                return null;
            if (!File.Exists(name))
                name = Path.Combine(Path.GetDirectoryName(typeof(Detector).Assembly.Location), "data", Path.ChangeExtension(name, ".json"));
            return Load(name);
        }

        /// <summary>Answers one request frame with one reply frame.</summary>
        public byte[] Handle(byte[] frame)
        {
            lock (_lock)
            {
                if (frame.Length < 4 || frame[0] != STX)
                    return Error(INVALID_LENGTH, frame.Length > 1 ? frame[1] : (byte)0);
                byte cmd = frame[1];
                int length = frame[2];
                if (frame.Length != length + 4 && frame.Length != length + 8)
                    return Error(INVALID_LENGTH, cmd);
                if (frame[length + 3] != Sum(frame, length + 3))
                    return Error(CSUM_FAIL, cmd);
                if (frame.Length == length + 8 && Pin.HasValue && BitConverter.ToInt32(frame, length + 4) != Pin.Value)
                    return Error(INVALID_PIN, cmd);
                var reply = Answer(cmd, frame.Skip(3).Take(length).ToArray());
                return reply == null ? Error(UNRECOGNISED, cmd) : Frame(cmd, reply);
            }
        }

        /// <summary>The reply's data, or null for a command (or key) the detector does not know.</summary>
        byte[] Answer(byte cmd, byte[] data)
        {
            switch (cmd)
            {
                case SNAPSHOT0:
                    return Join(Snapshot0Parts.Select(part => part == 0 ? new[] { (byte)Sensors } : Answer(part, new byte[0])));
                case SNAPSHOT1:
                    return Join(new[] { new[] { (byte)Sensors }, Read(SERVICE_INFORMATION), Read(TEMPERATURES) });
                case SENSOR_SNAPSHOT:
                    int pair = data.Length > 0 ? data[0] : 0;
                    return Join(new[] { Read(SENSOR_CONFIG, (byte)(pair * 2)), Read(SENSOR_CONFIG, (byte)(pair * 2 + 1)) });
                case RTC:
                    if (data.Length >= 4)
                        _clockOffset = (Epoch.AddSeconds(BitConverter.ToUInt32(data, 0)) - DateTime.Now).TotalSeconds;
                    return BitConverter.GetBytes((uint)(DateTime.Now.AddSeconds(_clockOffset) - Epoch).TotalSeconds);
                case BUMP_CONTROL:
                    return Bump(data);
                case CAL_CONTROL:
                    return Calibrate(data);
                case CLEAR_LOG:
                    return ClearLog();
            }
            if (cmd == _eventCommand)
                return EventPage(data);
            if (cmd == _startUpgrade)
            {
                _image = new List<byte>();
                return new byte[] { 1 };
            }
            if (cmd == _upgradeBlock)
            {
                // A block is its 4-byte address, then its data.
                _image?.AddRange(data.Skip(4));
                return new byte[] { (byte)(_image == null ? 0 : 1) };
            }
            if (cmd == _finishUpgrade)
                return FinishUpgrade();

            int keyBytes = _keyBytes.TryGetValue(cmd, out var n) ? n : 0;
            string key = Key(cmd, data.Take(keyBytes).ToArray());
            if (!_stored.ContainsKey(key))
                return null;
            if (data.Length > keyBytes)
                _stored[key] = data;
            return _stored[key];
        }

        /// <summary>
        /// A write starts a run (control's low nibble 1 calibrate, 2 bump; the high nibble the step)
        /// or, with the low nibble 0, stops it. Each read while it runs is a poll; after RunPolls the
        /// low nibble is cleared and every sensor in the map passes, reading its target, unless it
        /// is one of the failed sensors.
        /// Reply: control, map, result, temperature, then per sensor the reading and its ADC.
        /// </summary>
        byte[] Bump(byte[] data)
        {
            if (data.Length >= 3)
            {
                _bumpControl = data[0];
                _bumpMap = data[1];
                _bumpTargets = Words(data, 3);
                _bumpResult = 0;
                _bumpPolls = RunPolls;
            }
            else if ((_bumpControl & 0x0F) != 0 && --_bumpPolls <= 0)
            {
                _bumpControl &= 0xF0;
                _bumpResult = (byte)(_bumpMap & ~FailedSensors);
            }
            var reply = new List<byte> { _bumpControl, _bumpMap, _bumpResult };
            reply.AddRange(BitConverter.GetBytes(Temperature()));
            for (int i = 0; i < Sensors; i++)
            {
                ushort reading = (_bumpResult & (1 << i)) != 0 && i < _bumpTargets.Length ? _bumpTargets[i] : (ushort)0;
                reply.AddRange(BitConverter.GetBytes(reading));
                reply.AddRange(BitConverter.GetBytes((uint)reading * 10));
            }
            return reply.ToArray();
        }

        /// <summary>
        /// A write with channel maps starts a run at sequence 1 (all maps 0 ends it: sequence 0).
        /// Each read while it runs is a poll, moving the sequence on; after RunPolls it is 6
        /// (finished) and every channel asked for passes, its zero and span values the targets;
        /// a failed sensor fails its channels and ends the run at 7 (zero or fresh air) or 8 (span).
        /// Reply: fresh-air, zero and span maps, zero and span results, sequence, counter,
        /// temperature, then per sensor the zero and span values.
        /// </summary>
        byte[] Calibrate(byte[] data)
        {
            if (data.Length >= 6)
            {
                _freshAirMap = data[0];
                _zeroMap = data[1];
                _spanMap = data[2];
                var targets = Words(data, 6);
                _zeroTargets = targets.Where((value, i) => i % 3 == 0).ToArray();
                _spanTargets = targets.Where((value, i) => i % 3 == 1).ToArray();
                _zeroResult = _spanResult = 0;
                _calCounter = 0;
                _calSequence = (byte)(_freshAirMap == 0 && _zeroMap == 0 && _spanMap == 0 ? 0 : 1);
            }
            else if (_calSequence >= 1 && _calSequence < 6)
            {
                _calCounter++;
                _calSequence = (byte)(_calCounter >= RunPolls ? 6 : _calSequence + 1);
                if (_calSequence == 6)
                {
                    _zeroResult = (byte)((_freshAirMap | _zeroMap) & ~FailedSensors);
                    _spanResult = (byte)(_spanMap & ~FailedSensors);
                    if (_zeroResult != (_freshAirMap | _zeroMap))
                        _calSequence = 7;
                    else if (_spanResult != _spanMap)
                        _calSequence = 8;
                }
            }
            var reply = new List<byte> { _freshAirMap, _zeroMap, _spanMap, _zeroResult, _spanResult, _calSequence, _calCounter };
            reply.AddRange(BitConverter.GetBytes(Temperature()));
            for (int i = 0; i < Sensors; i++)
            {
                reply.AddRange(BitConverter.GetBytes((_zeroResult & (1 << i)) != 0 && i < _zeroTargets.Length ? _zeroTargets[i] : (ushort)0));
                reply.AddRange(BitConverter.GetBytes((_spanResult & (1 << i)) != 0 && i < _spanTargets.Length ? _spanTargets[i] : (ushort)0));
            }
            return reply.ToArray();
        }

        /// <summary>
        /// Empties the data log: the stored payloads of its commands go, and those that say what
        /// is logged (the session count) take their empty values. A detector with no log refuses.
        /// </summary>
        byte[] ClearLog()
        {
            if (_logCommands.Count == 0)
                return null;
            foreach (var key in _stored.Keys.Where(key => _logCommands.Contains(key.Split('/')[0])).ToList())
                _stored.Remove(key);
            foreach (var empty in _emptyLog)
                _stored[empty.Key] = empty.Value;
            return new byte[0];
        }

        /// <summary>
        /// The new firmware names its version on its first line; an image that names none is
        /// refused (0), else the versions read from now on carry it (1).
        /// </summary>
        byte[] FinishUpgrade()
        {
            var image = _image ?? new List<byte>();
            _image = null;
            int end = image.IndexOf((byte)'\n');
            string version = end > 0 ? Encoding.ASCII.GetString(image.GetRange(0, end).ToArray()).Trim() : "";
            if (!Regex.IsMatch(version, "^[0-9]+(\\.[0-9]+)*$"))
                return new byte[] { 0 };
            string bootloader = Encoding.ASCII.GetString(Read(VERSION_NUMBERS) ?? new byte[0]).Split(',').ElementAtOrDefault(1) ?? "";
            _stored[Key(VERSION_NUMBERS, new byte[0])] = Encoding.ASCII.GetBytes(version + "," + bootloader);
            return new byte[] { 1 };
        }

        /// <summary>The page the request's key (low byte first) names; empty past the last record.</summary>
        byte[] EventPage(byte[] data)
        {
            int page = 0;
            for (int i = Math.Min(_eventKeyBytes, data.Length) - 1; i >= 0; i--)
                page = page << 8 | data[i];
            var records = _events.Skip(page * _eventsPerPage).Take(_eventsPerPage).ToList();
            while (_fullPages && records.Count < _eventsPerPage)
                records.Add(new byte[_eventSize]);
            return records.SelectMany(record => record).ToArray();
        }

        /// <summary>The current temperature (tenths of a degree) of the stored temperatures.</summary>
        short Temperature()
        {
            var temperatures = Read(TEMPERATURES);
            return temperatures != null && temperatures.Length >= 8 ? BitConverter.ToInt16(temperatures, 6) : (short)0;
        }

        byte[] Read(byte cmd, params byte[] key)
        {
            return _stored.TryGetValue(Key(cmd, key), out var value) ? value : null;
        }

        static string Key(byte cmd, byte[] key)
        {
            return cmd.ToString("X2") + (key.Length > 0 ? "/" + Convert.ToHexString(key) : "");
        }

        /// <summary>The parts one after another, or null when one is missing.</summary>
        static byte[] Join(IEnumerable<byte[]> parts)
        {
            var list = parts.ToList();
            return list.Any(part => part == null) ? null : list.SelectMany(part => part).ToArray();
        }

        static ushort[] Words(byte[] data, int start)
        {
            var words = new ushort[Math.Max(0, (data.Length - start) / 2)];
            for (int i = 0; i < words.Length; i++)
                words[i] = BitConverter.ToUInt16(data, start + 2 * i);
            return words;
        }

        static byte[] Hex(string text)
        {
            return Convert.FromHexString(text.Replace(" ", ""));
        }

        static byte[] Error(byte code, byte cmd)
        {
            return Frame(ERROR, new[] { code, cmd });
        }

        static byte[] Frame(byte cmd, byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = STX;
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
