/*
 * Tests the SST1 and SST4 device classes against Detector objects loaded from JSON data files.
 * Each Tap reaches the detector through a new ST25 and DetectorTag. Load copies a data file with
 * chosen command payloads replaced, and Scan reads a device as a scan does and fills its Messages.
 * Later steps read from those messages or write through view models that queue changes in
 * device.Changes. A Detector keeps what is written to it across taps, which the write-then-read
 * tests rely on. The upgrade tests answer the upgrade commands themselves, using Frame, Crc and
 * HexRecord. The event-log, session and housekeeping tests also open the database and check stored
 * rows and saved files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Android.Nfc;
using CommonComms;
using CommonDevice;
using Compliance.Data;
using Compliance.Droid;
using ComplianceInterfaces;
using GasDetector;
using Language.ResX;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    /// <summary>
    /// The SST1 and SST4 detectors' jobs, on the detector stand-in reached through ST25 as the app
    /// reaches it, and the device factory that lists every model.
    /// </summary>
    public class SSTTests
    {
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;
        /// <summary>
        /// A folder unique to this run, used as XDG_DATA_HOME by OpenDatabase and by the tests that
        /// save files.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceSSTTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Records every upgrade progress step and answers true each time. StartNFC only notes that
        /// the upgrader asked for NFC.
        /// </summary>
        class Listener : IUpgradeProgressListener
        {
            public readonly List<IUpgradeProgress> Steps = new List<IUpgradeProgress>();
            public bool NFCStarted { get; private set; }
            public bool Progress(IUpgradeProgress progress) { Steps.Add(progress); return true; }
            public void StartNFC() => NFCStarted = true;
        }

        /// <summary>A detector of the stand-in's data file, with payloads (command, or command/key) and key lengths set.</summary>
        static Detector Load(string name, Dictionary<string, string> commands = null, Dictionary<string, int> keys = null)
        {
            // The data files may hold comments and trailing commas, so both are allowed when
            // parsing.
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name + ".json")), null, options);
            // Each entry replaces the payload string under commands with the given key. If any
            // overrides are given, the file must hold a commands object, or the indexer yields
            // null and the assignment throws.
            foreach (var c in commands ?? new Dictionary<string, string>())
                root["commands"][c.Key] = c.Value;
            // Key lengths are set the same way, under keyBytes.
            foreach (var k in keys ?? new Dictionary<string, int>())
                root["keyBytes"][k.Key] = k.Value;
            // Detector.Load takes a path, so the edited JSON is written to a uniquely named
            // temporary file, loaded, and then deleted.
            string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, root.ToJsonString());
            var detector = Detector.Load(path);
            File.Delete(path);
            return detector;
        }

        /// <summary>One NFC tap: ST25 sends the messages and their follow-ups; "" when all were answered.</summary>
        static string Tap(Detector detector, params ICommsMessage[] messages)
        {
            // A new ST25 and DetectorTag on every tap, so only the Detector carries state from one
            // tap to the next.
            var st25 = new ST25(Adapter);
            var tag = new DetectorTag(detector);
            string error = null;
            // The first report sets error. Later reports overwrite it.
            st25.TranscieveMessageResponse += (response, e) => error = e;
            Adapter.EnableReaderMode(null, new NFCCallback(st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);
            st25.Transcieve(messages.ToList(), false);
            // The detector is held to the phone once the scan is open, as a user does.
            Assert.True(SpinWait.SpinUntil(() => st25.Scanning, 5000));
            tag.Enter(Adapter);
            // Up to 30 s for the whole batch and its follow-ups.
            Assert.True(SpinWait.SpinUntil(() => error != null, 30000));
            // The scan is stopped and the tag removed before returning, so the next Tap starts
            // with an empty field.
            st25.StopScan();
            tag.Leave(Adapter);
            return error;
        }

        /// <summary>Reads a detector as a scan does: Snapshot0, its sensor snapshots and the model's setup messages.</summary>
        static T Scan<T>(T device, Detector detector) where T : BaseDevice
        {
            var messages = new List<ICommsMessage> { new Snapshot0() };
            // One SensorSnapshot per pair of slots, with pair*2 < slot count. Four slots give
            // pairs 0 and 1, three slots also give 0 and 1, and one slot gives pair 0 alone.
            for (int pair = 0; pair * 2 < device.SensorSlots.Count; pair++)
                messages.Add(new SensorSnapshot { SensorPair = (byte)pair });
            messages.AddRange(device.DeviceSetupMessages);
            // Snapshot0 first, then the sensor snapshots, then the model's setup messages, all in
            // one tap.
            Assert.Equal("", Tap(detector, messages.ToArray()));
            // Sensor snapshots are resolved against the device only after the tap, once they hold
            // their replies.
            foreach (var snapshot in messages.OfType<SensorSnapshot>())
                snapshot.ResolveSensorDefinitions(device);
            device.Messages = messages;
            // messages[0] is always the Snapshot0 added first.
            device.SerialNumber = ((Snapshot0)messages[0]).SerialNumber.Setting;
            device.isRealDevice = true;
            return device;
        }

        static byte[] Frame(byte command, byte[] data)
        {
            // The frame is a start byte 2, the command, the data length, the data, and a checksum
            // byte, so it is four bytes longer than the data.
            var frame = new byte[data.Length + 4];
            frame[0] = 2; frame[1] = command; frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            // The checksum is the sum of all earlier bytes, truncated to a byte. Frame(0x69,
            // {0x0F, 0x1D}) sums 2+0x69+2+0x0F+0x1D = 153, so it ends in 0x99.
            frame[frame.Length - 1] = (byte)frame.Take(frame.Length - 1).Sum(b => b);
            return frame;
        }

        static async Task<List<Compliance.Data.EventLog>> StoredEvents(IDevice device, int count)
        {
            int id = await Compliance.Data.Device.GetDeviceID(device);
            List<Compliance.Data.EventLog> events = null;
            // Polls up to 100 times, 50 ms apart (about 5 s), until count rows are stored. It
            // returns whatever it last read, and the caller asserts the exact count.
            for (int i = 0; i < 100 && (events == null || events.Count < count); i++)
            {
                await Task.Delay(50);
                events = await Compliance.Data.EventLog.GetEvents(id);
            }
            return events;
        }

        static async Task OpenDatabase()
        {
            // The variable is set before OpenDatabase, so the database is opened in this run's
            // folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            await Database.Instance.OpenDatabase();
            // EventLog is emptied and Config cleared, so stored-row counts and settings start from
            // nothing.
            await Database.Instance.DB.ExecuteAsync("delete from \"EventLog\"");
            ComplianceData.Globals.Config = null;
        }

        [Fact]
        public void SST4_scan_reads_its_settings_and_a_written_change_is_kept_by_the_detector()
        {
            var detector = Load("sst4");
            // DeviceModel 2 is the model whose files later land under SST4-02.
            var device = Scan(new SST4.Device { DeviceModel = 2 }, detector);
            var function = device.GetDeviceMessage<SST4.Comms.FunctionSettings>();
            Assert.Equal((false, true, false), (function.MonitorAlwaysOn, function.ZeroCalOnStart, function.SafeMode));
            Assert.Equal(0, device.GetDeviceMessage<SST4.Comms.UserSettings>().SelectedLanguage);
            Assert.Equal((ushort)30, device.GetDeviceMessage<ExpiryConfig>().BumpExpiryDays);
            Assert.Equal(new uint[] { 1, 44, 49, 47 }, Enumerable.Range(0, 4).Select(i => device.GetSlotCurrentSensor(i).SensorType));

            function.MonitorAlwaysOn = true;
            // Sending marks the message as a write for the next tap.
            function.Sending = true;
            Assert.Equal("", Tap(detector, function));
            // A new message reads the settings back. MonitorAlwaysOn shows the write, and
            // ZeroCalOnStart shows that the other bits were kept.
            var again = new SST4.Comms.FunctionSettings();
            Assert.Equal("", Tap(detector, again));
            Assert.True(again.MonitorAlwaysOn && again.ZeroCalOnStart);
        }

        [Fact]
        public async Task SST4_event_log_is_paged_decoded_and_stored()
        {
            await OpenDatabase();
            // Invariant culture keeps decoded numbers and dates independent of the machine's
            // settings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var detector = Load("sst4");
            var device = Scan(new SST4.Device { DeviceModel = 2 }, detector);
            device.SerialNumber = "SST4EVT";
            // Makes sure the device has a database ID before events are stored against it.
            await Compliance.Data.Device.GetDeviceID(device);

            // As the home screens do: each page that wants more queues the next offset.
            var pages = new List<SST4.Comms.SST4AllEvents>();
            // Each page that still wants events adds a follow-up for Offset+1 with this same
            // handler, so paging goes on until a page says no more.
            void Page(ICommsMessage m)
            {
                var page = (SST4.Comms.SST4AllEvents)m;
                pages.Add(page);
                if (page.MoreEventsNeeded(device))
                {
                    var next = new SST4.Comms.SST4AllEvents { Offset = (ushort)(page.Offset + 1), Sending = true };
                    next.MessageResponse += Page;
                    m.FollowUpMessages.Add(next);
                }
            }
            device.EventLogMessages[0].MessageResponse += Page;
            Assert.Equal("", Tap(detector, device.EventLogMessages.ToArray()));
            // The pages hold 8, 4 and then 0 events, 12 in all, which is the row count awaited
            // below.
            Assert.Equal(new[] { 8, 4, 0 }, pages.Select(p => p.NumberOfEvents));
            // The pages are added to the device's messages so that ProcessEvents finds them.
            device.Messages.AddRange(pages);

            device.ProcessEvents();
            var events = await StoredEvents(device, 12);
            Assert.Equal(12, events.Count);
            Assert.Equal(new[] { "Switch on", "Low Battery", "Switch off" }, events.Take(3).Select(e => e.Event));
            Assert.Equal("Switch on", events.Last().Event);
        }

        [Fact]
        public void SST4_blank_event_records_are_not_counted_and_later_records_decode_from_their_own_bytes()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var t = new DateTime(2024, 3, 1, 8, 0, 0).ToTimeStamp();
            // Three 8-byte slots: a record at offset 0, an all-zero slot at 8, and a record at 16
            // stamped a minute later.
            var data = new byte[24];
            data[0] = 10;
            BitConverter.GetBytes(t).CopyTo(data, 1);
            data[16] = 1;
            BitConverter.GetBytes(t + 60).CopyTo(data, 17);
            // Bytes 0x42 and 0x0E, read low byte first, give 3650, which the assertion expects as
            // 3.650V.
            data[21] = 0x42; data[22] = 0x0E;
            var page = new SST4.Comms.SST4AllEvents();
            // Frame wraps the data as a reply to command 0x62, and SetResponse must accept it.
            Assert.True(page.SetResponse(Frame(0x62, data)));

            // The blank slot is not counted, so index 1 below is the record at offset 16.
            Assert.Equal(2, page.NumberOfEvents);
            page.ProcessEvents(new List<SensorConfig>());
            Assert.Equal(("Low Battery", "3.650V"), (page.GetLogEntry(1).Event, page.GetLogEntry(1).Detail));
        }

        [Fact]
        public void SST4_setup_pages_show_and_edit_the_detector_settings()
        {
            FormsHost.Init();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var device = Scan(new SST4.Device { DeviceModel = 2 }, Load("sst4"));
            // Every setup group must build a view for the scanned device.
            Assert.All(device.Setup.Select(g => g.CreateView(device, null)), Assert.NotNull);

            var function = new SST4.ViewModels.FunctionSettingsViewModel(device, null);
            Assert.True(function.ZeroCalOnStart && function.ShowSafeMode && !function.ShowInertMode);
            function.MonitorAlwaysOn = true;
            // Changing a value through a view model queues the message that holds it in
            // device.Changes.
            Assert.Contains(device.GetDeviceMessage<SST4.Comms.FunctionSettings>(), device.Changes);

            var bump = new SST4.ViewModels.BumpAndCalibrationViewModel(device, null);
            Assert.Equal(((ushort)30, (ushort)180, "Slow"), (bump.BumpExpiryInterval, bump.CalExpiryInterval, bump.BumpSpeedLabel));
            Assert.False(bump.FilterVisible);
            bump.CalExpiryInterval = 90;
            Assert.Contains(device.GetDeviceMessage<ExpiryConfig>(), device.Changes);

            var health = new SST4.ViewModels.HealthDataViewModel(device, null);
            // 5.0 °C shown with its Fahrenheit value: 5 × 9/5 + 32 = 41.0.
            Assert.Equal(("100", "5.0°C    41.0°F"), (health.DaysOn, health.MinimumTemperature));
            Assert.Equal("S4000002", health.sensor2.SerialNumber);
            // Empty for this model 2 device, whereas the model 3 pump test reads 12.5.
            Assert.Equal("", health.PumpFlow);
        }

        [Fact]
        public void SST4_pump_settings_page_starts_from_the_pump_values_read()
        {
            // Payloads for commands 15 and 30 replace those in sst4.json, so a model 3 device
            // reads known pump values.
            var pump = new Dictionary<string, string> { ["15"] = "20 9001 2C01 5802 F401 C800 6400 000000000000 50554D50303030303031", ["30"] = "7D00 5000" };
            var device = Scan(new SST4.Device { DeviceModel = 3 }, Load("sst4", pump));
            var page = new SST4.ViewModels.PumpSettingsViewModel(device, null);
            Assert.Equal(((ushort)400, (ushort)300, (ushort)100, (ushort)200, (ushort)600, (ushort)500, true),
                (page.VacuumAlarm, page.LastBlockReading, page.PumpBlockPass, page.IdealCurrent, page.PumpStallCurrent, page.LastBlockCurrent, page.InertMode));

            // Setting the value already held is no change; another value is.
            page.VacuumAlarm = 400;
            Assert.Empty(device.Changes);
            page.VacuumAlarm = 450;
            Assert.Equal((ushort)450, device.GetDeviceMessage<PumpConfig>().VacuumAlarm);
            Assert.Contains(device.GetDeviceMessage<PumpConfig>(), device.Changes);
            var health = new SST4.ViewModels.HealthDataViewModel(device, null);
            Assert.Equal(("12.5", "8.0"), (health.PumpFlow, health.PumpCurrent));
        }

        [Fact]
        public void SST4_health_scores_battery_age_and_pcb()
        {
            var device = Scan(new SST4.Device { DeviceModel = 2 }, Load("sst4"));
            // As the maintenance scan does, the service information of Snapshot1 is held on its own.
            var service = device.GetDeviceMessage<Snapshot1>().ServiceInformation;
            device.Messages.Add(service);
            // FirstUse is set relative to Now, so the monitor's age is a fixed number of days
            // whenever the test runs.
            service.FirstUse = DateTime.Now.AddDays(-1200);
            Assert.Equal((6, 1), (device.HealthProvider.GetBatteryHealth(), device.HealthProvider.GetMonitorAgeHealth()));
            service.BatteryHealth = 66;
            service.FirstUse = DateTime.Now.AddDays(-1500);
            Assert.Equal((2, 2), (device.HealthProvider.GetBatteryHealth(), device.HealthProvider.GetMonitorAgeHealth()));
        }

        /// <summary>The device's side of the upgrade: the CRC it checks each block with.</summary>
        static ushort Crc(ushort crc, byte[] data)
        {
            foreach (byte b in data)
            {
                // Swaps the two bytes of crc, then folds in the next byte with shifts and XORs.
                // This is the byte-at-a-time form of CRC-16 with polynomial 0x1021.
                crc = (ushort)((crc >> 8) | (crc << 8));
                crc ^= b;
                crc ^= (ushort)((crc & 0xff) >> 4);
                // The shift is cut to 16 bits by the cast. From 0x1D0F, one 0x00 byte gives
                // 0x0F1D, then 0x0F1C, then 0xCF1C, and finally 0xCC9C.
                crc ^= (ushort)(crc << 12);
                crc ^= (ushort)((crc & 0xff) << 5);
            }
            return crc;
        }

        [Fact]
        public void SST4_firmware_upgrade_sends_each_block_with_its_CRC_and_ends_with_the_serial_secret()
        {
            var firmware = Path.Combine(Path.GetTempPath(), "sst4-" + Guid.NewGuid().ToString("N") + ".bin");
            // The image is 200 bytes with values 0 to 199, so any reordering or loss shows when
            // the blocks are compared.
            var image = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(firmware, image);
            // DeviceType 5 is the third type the factory lists, whose models are the SST4s.
            var info = new UpgradeInfo { DeviceType = 5, FirmwarePath = firmware, FirmwareVersion = "01.21" };
            var listener = new Listener();
            var upgrader = new SST4.Upgrader();
            // PrepareUpgrade, then StartUpgrade, before asking for NFC messages. The listener must
            // have seen StartNFC by then.
            upgrader.PrepareUpgrade(info, UpgradeMethods.Dock, listener, null);
            upgrader.StartUpgrade(info, UpgradeMethods.Dock, listener, null);
            Assert.True(listener.NFCStarted);

            // The detector stand-in answers the snapshot; the upgrade commands are answered here.
            var detector = Load("sst4");
            // The detector's running CRC. It starts at 0x1D0F and each block updates it.
            ushort crc = 0x1D0F;
            var blocks = new List<byte[]>();
            ushort secret = 0;
            // Replies' follow-ups are inserted at the front, so a message's follow-ups are sent
            // before the messages after it.
            var pending = new List<ICommsMessage>(upgrader.PrepareNFCMessages());
            while (pending.Count > 0)
            {
                var m = pending[0];
                pending.RemoveAt(0);
                var request = m.GetBytes(CommsChannel.NFC, true);
                // request[1] is the command and request[2] the data length, with the data from
                // byte 3 on. This is the layout Frame builds.
                var data = request.Skip(3).Take(request[2]).ToArray();
                byte[] reply;
                switch (request[1])
                {
                    // 0x69 is answered with the current CRC, which is 0x1D0F before any block.
                    case 0x69: reply = Frame(0x69, BitConverter.GetBytes(crc)); break;
                    // Each 0x68 block is kept, folded into crc, and answered with the new value.
                    case 0x68: blocks.Add(data); crc = Crc(crc, data); reply = Frame(0x68, BitConverter.GetBytes(crc)); break;
                    // 0x67 carries the secret in its first two data bytes.
                    case 0x67: secret = BitConverter.ToUInt16(data, 0); reply = Frame(0x67, Encoding.ASCII.GetBytes("01.21,01.05")); break;
                    // Any other command, such as the snapshot, is answered by the Detector.
                    default: reply = detector.Handle(request); break;
                }
                Assert.True(m.SetResponse(reply));
                pending.InsertRange(0, m.FollowUpMessages);
            }

            Assert.Equal(image, blocks.SelectMany(b => b));
            // 200 bytes go out as a 128-byte block and a 72-byte block.
            Assert.Equal(new[] { 128, 72 }, blocks.Select(b => b.Length));
            var serial = new byte[16];
            // The serial, ASCII and zero-padded to 16 bytes.
            Encoding.ASCII.GetBytes("50800042").CopyTo(serial, 0);
            // The secret is the CRC continued from the image's final value over those 16 bytes.
            Assert.Equal(Crc(crc, serial), secret);
            // NFCClosed returns false with SUCCESS once the upgrade has finished.
            Assert.False(upgrader.NFCClosed(null, out string response));
            Assert.Equal("SUCCESS", response);
            var last = listener.Steps.Last();
            Assert.True(last.IsFinished && !last.HasFailed);
        }

        [Fact]
        public void SST4_sessions_are_listed_downloaded_to_a_session_file_and_all_logs_deleted()
        {
            FormsHost.Init();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The SST4 Mini's one session: six readings a minute apart, and a CO TWA alarm.
            var detector = Load("sst4");
            var device = Scan(new SST4.Device { DeviceModel = 2 }, detector);
            var extractor = (SST4.DataLog.LogExtractor)device.LogExtractor;

            var listed = new List<ILogSession>();
            var list = new Snapshot0();
            // The subscription lives only for the tap, collecting each session the listing
            // reports.
            using (extractor.ExtractSessions(list, UpgradeMethods.Dock).Subscribe(p => listed.Add(p.LogSession)))
                Assert.Equal("", Tap(detector, list));
            var session = (SST4.Comms.SST4SessionData)Assert.Single(listed);
            Assert.Equal((6, 60), (session.NumberSavedReadings, session.Interval));

            var progress = new List<ILogProgress>();
            var download = new Snapshot0();
            // Downloads the listed session into a session file. The final progress entry must be
            // finished and not failed.
            using (extractor.ExtractLogSession(device, download, UpgradeMethods.Dock, listed, download).Subscribe(p => progress.Add(p)))
                Assert.Equal("", Tap(detector, download));
            Assert.True(progress.Last().Finished && !progress.Last().Failed);
            string path = Assert.Single(DependencyService.Get<ISave>().ReadLogSessionFiles("SST4-02"));
            // The file name is serial 50800042 followed by the session start as yyyy-MM-dd-HHmmss.
            Assert.Equal("508000422024-03-04-090000.sess", Path.GetFileName(path));
            var log = ComplianceData.DataLog.Read(path);
            Assert.Equal(9, log.Header.Channels.Count);
            // Column 2 of each of the six readings.
            Assert.Equal(new[] { "0", "5", "22", "40", "18", "4" }, log.Values.Select(v => v.Values[2].Value));
            // The alarm's value goes in the column of its sensor's TWA channel (6), after the date and time.
            var alarm = Assert.Single(log.Events);
            // DetailColumn 7 counts the date and time column, so Channels[6] is the alarm's
            // channel.
            Assert.Equal(("Alarm", 7), (alarm.Event, alarm.DetailColumn));
            Assert.Equal("TWA", log.Header.Channels[alarm.DetailColumn - 1].Label.Split(' ').Last());

            var delete = new Snapshot0();
            extractor.DeleteAllLogs(device, delete);
            Assert.Equal("", Tap(detector, delete));
            // Deleting all logs adds exactly one ClearLog follow-up, with response command 41.
            Assert.Equal(41, Assert.IsType<ClearLog>(Assert.Single(delete.FollowUpMessages)).ResponseCommand);
        }

        [Fact]
        public async Task SST4_settings_file_is_saved_and_loaded_back()
        {
            var path = Path.Combine(Path.GetTempPath(), "sst4-" + Guid.NewGuid().ToString("N") + ".xml");
            var device = new SST4.Device { DeviceModel = 3 };
            device.CreateDefaultSettings();
            device.GetDeviceMessage<SST4.Comms.FunctionSettings>().InertMode = true;
            device.GetDeviceMessage<SST4.Comms.UserSettings>().SelectedLanguage = 4;
            // Saved after two values are changed from the defaults.
            Assert.True(await device.SaveSettings(path));

            var loaded = new SST4.Device { DeviceModel = 3 };
            Assert.True(await loaded.LoadSettings(new FileIndex { FullPath = path, Name = "pump" }));
            Assert.True(loaded.GetDeviceMessage<SST4.Comms.FunctionSettings>().InertMode);
            Assert.Equal(4, loaded.GetDeviceMessage<SST4.Comms.UserSettings>().SelectedLanguage);
            // Loading a file puts the values in place without queuing them as changes to write.
            Assert.Empty(loaded.Changes);
            File.Delete(path);
        }

        [Fact]
        public void SST1_scan_reads_its_unit_settings_and_versions()
        {
            var device = Scan(new SST1.Device { DeviceModel = 1 }, Load("sst1"));
            var unit = device.GetDeviceMessage<SST1.Comms.UnitSetting>();
            // The unit settings as read from sst1.json.
            Assert.Equal((false, true, true, true, 30, true), (unit.DetectorMode, unit.EnableHibernation, unit.ShowClock, unit.GreenCompliance, unit.SelfTestInterval, unit.UseRTC));
            var versions = device.GetDeviceMessage<SST1.Comms.Versions>();
            Assert.Equal((1, 12, 20, false), (versions.ProductID, versions.FWVersion, versions.HWVersion, versions.IsBigEndian));
            // Monitor mode keeps every alarm type; detector mode drops types 1 and 2.
            Assert.Equal(0xf, device.AlarmFilter);
            unit.DetectorMode = true;
            // Detector mode clears bits 0 and 1: 0xF & ~0x3 = 0xC.
            Assert.Equal(0xc, device.AlarmFilter);
        }

        [Fact]
        public void SST1_post_scan_message_resets_the_compliance_flag()
        {
            var detector = Load("sst1");
            var device = Scan(new SST1.Device { DeviceModel = 1 }, detector);
            // The post-scan messages are sent first. A separate read of ResetCompliance then shows
            // their effect.
            Assert.Equal("", Tap(detector, device.PostScanMessages.ToArray()));
            var mode = new SST1.Comms.ResetCompliance { Sending = false };
            Assert.Equal("", Tap(detector, mode));
            // Compare with 1013, where a fault reset leaves 2.
            Assert.Equal(new byte[] { 1 }, mode.Data);
        }

        [Fact]
        public async Task SST1_event_log_is_decoded_into_bump_calibration_and_alarm_rows_and_stored()
        {
            await OpenDatabase();
            var detector = Load("sst1");
            var device = Scan(new SST1.Device { DeviceModel = 1 }, detector);
            device.SerialNumber = "SST1EVT";
            // Firmware before 0.5 has 8 pages, which hold all 12 records.
            Assert.Equal(9, device.EventLogMessages.Count);
            Assert.Equal("", Tap(detector, device.EventLogMessages.ToArray()));
            // The replies are added to the device's messages, where ProcessEvents reads them.
            device.Messages.AddRange(device.EventLogMessages);
            await Compliance.Data.Device.GetDeviceID(device);

            device.ProcessEvents();
            var events = await StoredEvents(device, 15);
            Assert.Equal(15, events.Count);
            var counts = events.GroupBy(e => e.Event).ToDictionary(g => g.Key, g => g.Count());
            // The counts, 7+2+3+3, account for all 15 stored rows.
            Assert.Equal((7, 2, 3, 3), (counts[AppResources.Bump], counts[AppResources.CAL], counts[AppResources.SetAlarm], counts[AppResources.ClearAlarm]));
            // A reading of 0xFF00 shows no value.
            Assert.Contains(events, e => e.Event == AppResources.Bump && e.Detail == "," + AppResources.Fail);
            Assert.Equal(AppResources.ClearAlarm, events.Last(e => e.Detail.StartsWith(AppResources.LowAlarm)).Event);
        }

        [Fact]
        public async Task SST1_setup_pages_show_and_edit_the_detector_settings()
        {
            FormsHost.Init();
            await OpenDatabase();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var device = Scan(new SST1.Device { DeviceModel = 1 }, Load("sst1"));
            Assert.Equal(new[] { "FileFunctionSetup", "DeviceIdentification", "FunctionSettings", "SensorSetup", "HealthData", "FactorySettings" }, device.Setup.Select(g => g.GetType().Name));
            // The factory page's styles come with the app's resources; the other pages build here.
            Assert.All(device.Setup.Take(5).Select(g => g.CreateView(device, null)), Assert.NotNull);

            var function = new SST1.ViewModels.FunctionSettingsViewModel(device, null);
            Assert.Equal((false, true, 30, "Slow", 1), (function.RealTimeReading, function.HibernateMode, function.SelfTestInterval, function.BumpSpeedLabel, function.ComplianceInterval));
            function.RealTimeReading = true;
            Assert.Contains(device.GetDeviceMessage<SST1.Comms.UnitSetting>(), device.Changes);

            var health = new SST1.ViewModels.HealthDataViewModel(device, null);
            Assert.Equal(("100", "BAT7654321", "S0123456"), (health.DaysOn, health.BatterySerialNumber, health.sensor1.SerialNumber));

            // FactorySettingsModel is opened with the current device set, and it is cleared again
            // at the end.
            await CommonDevice.Globals.SetCurrentDevice(device);
            var factory = new SST1.ViewModels.FactorySettingsModel(device, null);
            factory.Open(null, null);
            Assert.Equal("24 " + AppResources.months, factory.SelectedTimeLabel);
            // Opening the page must not queue the service information. Only picking an option
            // does.
            Assert.DoesNotContain(device.GetDeviceMessage<Snapshot1>().ServiceInformation, device.Changes);
            factory.SelectedTime = factory.Options[2];
            // Options[2] gives 36 months, against the default of 24.
            Assert.Equal(36, device.GetDeviceMessage<Snapshot1>().ServiceInformation.AllowedActivationTimeMonths);
            Assert.Contains(device.GetDeviceMessage<Snapshot1>().ServiceInformation, device.Changes);
            await CommonDevice.Globals.SetCurrentDevice(null);
        }

        [Fact]
        public async Task SST1_maintenance_shows_lock_and_fault_and_resets_a_fault_only_on_the_same_detector()
        {
            FormsHost.Init();
            await OpenDatabase();
            // Command 47's payload is replaced before the scan, so the maintenance messages read
            // known states.
            var detector = Load("sst1", new Dictionary<string, string> { ["47"] = "01 04 01" });
            var device = Scan(new SST1.Device { DeviceModel = 1 }, detector);
            Assert.Equal("", Tap(detector, device.MaintenanceMessages.ToArray()));
            device.Messages.AddRange(device.MaintenanceMessages);
            // MaintenanceModel and ResetModel are built without a device, so the scanned device is
            // made current first.
            await CommonDevice.Globals.SetCurrentDevice(device);
            var panel = new SST1.ViewModels.MaintenanceModel();
            panel.Open(null, null);
            Assert.Equal((AppResources.SST1ServiceEnded, AppResources.SST1FaultCalibration, AppResources.SST1WarningRemainingDays), (panel.LockState, panel.FaultState, panel.WarningState));

            var reset = new SST1.ViewModels.ResetModel();
            reset.Open(null, (int)SST1.Comms.ResetMessageType.Fault);
            Assert.Equal(AppResources.ResetFault, reset.Title);
            // The reset's messages go out in one tap. A separate read of ResetCompliance then
            // shows Data 2.
            Assert.Equal("", Tap(detector, reset.PrepareNFCMessages().ToArray()));
            var mode = new SST1.Comms.ResetCompliance { Sending = false };
            Assert.Equal("", Tap(detector, mode));
            Assert.Equal(new byte[] { 2 }, mode.Data);

            // Another SST1 of the same model is not unlocked.
            device.SerialNumber = "50700099";
            reset.Open(null, (int)SST1.Comms.ResetMessageType.Unlock);
            Assert.Equal("", Tap(detector, reset.PrepareNFCMessages().ToArray()));
            Assert.Equal("", Tap(detector, mode));
            Assert.Equal(new byte[] { 2 }, mode.Data);
            await CommonDevice.Globals.SetCurrentDevice(null);
        }

        [Fact]
        public void SST1_health_scores_battery_age_and_pcb()
        {
            var device = Scan(new SST1.Device { DeviceModel = 1 }, Load("sst1"));
            var service = device.GetDeviceMessage<Snapshot1>().ServiceInformation;
            device.Messages.Add(service);
            service.FirstUse = DateTime.Now.AddDays(-800);
            // 100 days activated uses the whole battery budget.
            Assert.Equal((8, 1, 2), (device.HealthProvider.GetBatteryHealth(), device.HealthProvider.GetMonitorAgeHealth(), device.HealthProvider.GetPCBHealth()));
            service.TimeSinceActivation = 0;
            service.TotalAlarmTime = 0;
            service.FirstUse = DateTime.Now.AddHours(-1);
            // With no activation time, no alarm time and an age of one hour, both scores fall to
            // 0.
            Assert.Equal((0, 0), (device.HealthProvider.GetBatteryHealth(), device.HealthProvider.GetMonitorAgeHealth()));
        }

        static string HexRecord(int type, int address, byte[] data)
        {
            // Intel HEX: byte count, 16-bit address high then low, record type, data, and a
            // checksum.
            var record = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type };
            record.AddRange(data);
            // Minus binds tighter than &, so the checksum is (0x100 - sum) & 0xFF. For the end
            // record, 00 00 00 01 sums to 1, giving FF, so the line reads :00000001FF.
            record.Add((byte)(0x100 - record.Sum(b => b) & 0xFF));
            return ":" + Convert.ToHexString(record.ToArray());
        }

        [Fact]
        public void SST1_firmware_upgrade_sends_the_hex_image_in_blocks_and_reports_a_refused_finish_as_failed()
        {
            var firmware = Path.Combine(Path.GetTempPath(), "sst1-" + Guid.NewGuid().ToString("N") + ".hex");
            var image = Enumerable.Range(0, 160).Select(i => (byte)i).ToArray();
            // Ten data records of 16 bytes at 0x8000, 0x8010 and so on up to 0x8090, then the end
            // record.
            File.WriteAllLines(firmware, Enumerable.Range(0, 10).Select(i => HexRecord(0, 0x8000 + 16 * i, image.Skip(16 * i).Take(16).ToArray())).Append(HexRecord(1, 0, new byte[0])));
            // The image names no version on its first line, so the detector refuses it at the finish.
            var detector = Load("sst1");
            // DeviceType 4 is the SST1 family in the factory's list.
            var info = new UpgradeInfo { DeviceType = 4, PCB = "1*", FirmwarePath = firmware };
            var listener = new Listener();
            var upgrader = new SST1.Upgrade.Upgrader();
            upgrader.PrepareUpgrade(info, UpgradeMethods.Dock, listener, null);
            upgrader.StartUpgrade(info, UpgradeMethods.Dock, listener, null);
            Assert.True(listener.NFCStarted);

            var messages = upgrader.PrepareNFCMessages();
            // The tap itself succeeds. The refusal shows only in the progress steps.
            Assert.Equal("", Tap(detector, messages.ToArray()));
            // The upgrade commands are follow-ups of the first message's single follow-up:
            // StartUpgrade, then the data blocks, then FinishUpgrade.
            var chain = messages[0].FollowUpMessages.Single().FollowUpMessages;
            Assert.IsType<SST1.Comms.StartUpgrade>(chain[0]);
            var blocks = chain.OfType<SST1.Comms.UpgradeData>().ToList();
            // The 160 bytes go out in blocks starting at 0x8000 and 0x8080, 128 bytes apart.
            Assert.Equal((0x8000u, 0x8080u), (blocks[0].Address, blocks[1].Address));
            Assert.Equal(image, blocks.SelectMany(b => b.BlockData));
            Assert.IsType<SST1.Comms.FinishUpgrade>(chain.Last());

            var last = listener.Steps.Last();
            // The last step is marked finished and failed.
            Assert.Equal((AppResources.UpgradeFailed, true, true), (last.Stage, last.IsFinished, last.HasFailed));
            Assert.False(upgrader.NFCClosed(null, out string response));
        }

        [Fact]
        public async Task SST1_settings_file_is_saved_loaded_back_and_matched_on_detector_mode()
        {
            var path = Path.Combine(Path.GetTempPath(), "sst1-" + Guid.NewGuid().ToString("N") + ".xml");
            var device = new SST1.Device { DeviceModel = 1 };
            device.CreateDefaultSettings();
            device.GetDeviceMessage<SST1.Comms.UnitSetting>().GreenCompliance = true;
            device.GetDeviceMessage<SST1.Comms.UnitSetting>().DetectorMode = false;
            Assert.True(await device.SaveSettings(path));

            var loaded = new SST1.Device { DeviceModel = 1 };
            Assert.True(await loaded.LoadSettings(new FileIndex { FullPath = path, Name = "site" }));
            var unit = loaded.GetDeviceMessage<SST1.Comms.UnitSetting>();
            Assert.Equal((true, false, 1), (unit.GreenCompliance, unit.DetectorMode, unit.SelfTestInterval));
            // A file matched against the device it was saved from is an exact match.
            Assert.Equal(ComplianceMatch.Exact_Match, loaded.MatchComplianceSettings(device).Response);

            var other = new SST1.Device { DeviceModel = 1 };
            other.CreateDefaultSettings();
            var r = loaded.MatchComplianceSettings(other);
            // Against a device with default settings the result is incompatible and cannot be
            // resolved.
            Assert.Equal((ComplianceMatchResponse.CompatibilityResult.INCOMPATIBLE, false), (r.Response, r.CanResolve));
            File.Delete(path);
        }

        [Fact]
        public void Device_factory_lists_each_family_and_its_models()
        {
            var factory = DeviceFactory.Factory.Instance;
            // Three families, types 2, 4 and 5. Indexes 1 and 2 below pick SST1 and SST4.
            Assert.Equal(new[] { 2, 4, 5 }, factory.DeviceTypes.Select(d => d.DeviceType));
            var sst1 = factory.GetDeviceModels(factory.DeviceTypes[1]);
            Assert.Equal(24, sst1.Count);
            Assert.Equal(("SST1-1001", 0x104, "SST1-1024"), (sst1[0].Name, sst1[0].DeviceType, sst1[23].Name));
            Assert.Equal(new uint[] { 47 }, sst1[0].SensorSlots.Single().OptionalSensors.Select(s => (uint)s.ID));
            var sst4 = factory.GetDeviceModels(factory.DeviceTypes[2]);
            Assert.Equal(new[] { "SST4-Micro", "SST4-Mini", "SST4-Pump" }, sst4.Select(d => d.Name));
            // Only SST4-Pump has a pump.
            Assert.Equal(new[] { false, false, true }, sst4.Select(d => d.hasPump));
        }

        [Fact]
        public async Task Housekeeping_deletes_certificates_sessions_and_events_older_than_thirty_days()
        {
            FormsHost.Init();
            await OpenDatabase();
            var save = DependencyService.Get<ISave>();
            // Writes a one-byte file through ISave and returns its path.
            string Save(string name, string folder, string kind) => save.Save(name, folder, kind, new MemoryStream(new byte[] { 1 }));
            var now = DateTime.Now.ToString("yyyy-MM-dd-HHmmss");
            // All four files are written now, so only the date in each name separates the old
            // files from the new.
            var oldCertificate = Save("507000422020-01-01-000000.pdf", "SST1-1001", "CalCertificates");
            var newCertificate = Save("50700042" + now + ".pdf", "SST1-1001", "CalCertificates");
            var oldSession = Save("508000422020-01-01-000000.sess", "SST4-02", "DataLogs");
            var newSession = Save("50800042" + now + ".sess", "SST4-02", "DataLogs");
            var device = new SST4.Device { DeviceModel = 2, SerialNumber = "SST4HK" };
            await Compliance.Data.EventLog.AddEvent(device, new DateTime(2020, 1, 1).ToTimeStamp(), "Old", "", 1);
            await Compliance.Data.EventLog.AddEvent(device, DateTime.Now.ToTimeStamp(), "New", "", 1);
            // CACHE_DATA is switched on for the housekeeping run and switched off again at the
            // end.
            await new Configuration().SetSetting(Configuration.SettingTypes.CACHE_DATA, true);

            DeviceFactory.Housekeeping.Instance.RunHousekeeping();
            var id = await Compliance.Data.Device.GetDeviceID(device);
            List<Compliance.Data.EventLog> events = null;
            // Polls up to 5 s, until only one event is left and the old session file is gone.
            for (int i = 0; i < 100 && (events == null || events.Count > 1 || File.Exists(oldSession)); i++)
            {
                await Task.Delay(50);
                events = await Compliance.Data.EventLog.GetEvents(id);
            }
            Assert.Equal("New", Assert.Single(events).Event);
            // The old certificate and session are deleted, and the new ones are kept.
            Assert.Equal((false, true, false, true), (File.Exists(oldCertificate), File.Exists(newCertificate), File.Exists(oldSession), File.Exists(newSession)));
            await new Configuration().SetSetting(Configuration.SettingTypes.CACHE_DATA, false);
        }
    }
}
