using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Nfc;
using CommonComms;
using CommonDevice;
using Compliance.Data;
using Compliance.Droid;
using ComplianceInterfaces;
using GasDetector;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    /// <summary>
    /// The SST4 detector's jobs, on the detector stand-in reached through ST25 as the app reaches it.
    /// </summary>
    public class SSTTests
    {
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceSSTTests-" + Guid.NewGuid().ToString("N"));

        class ReaderCallback : NfcAdapter.IReaderCallback
        {
            readonly ST25 _st25;
            public ReaderCallback(ST25 st25) { _st25 = st25; }

            public void OnTagDiscovered(Tag tag)
            {
                var discover = new TagDiscovery(new Android.Content.Intent());
                discover.TagDiscovered += info => _st25.TagInfo = info;
                discover.Execute(tag);
            }
        }

        class Listener : IUpgradeProgressListener
        {
            public readonly List<IUpgradeProgress> Steps = new List<IUpgradeProgress>();
            public bool StartNFC_ { get; private set; }
            public bool Progress(IUpgradeProgress progress) { Steps.Add(progress); return true; }
            public void StartNFC() => StartNFC_ = true;
        }

        /// <summary>A detector of the stand-in's data file, with more stored payloads and key lengths.</summary>
        static Detector Load(string name, string commands = "", string keys = "")
        {
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name + ".json"))
                .Replace("\"commands\": {", "\"commands\": {" + commands)
                .Replace("\"keyBytes\": {", "\"keyBytes\": {" + keys);
            string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, text);
            return Detector.Load(path);
        }

        /// <summary>One NFC tap: ST25 sends the messages and their follow-ups; "" when all were answered.</summary>
        static string Tap(Detector detector, params ICommsMessage[] messages)
        {
            var st25 = new ST25(Adapter);
            var tag = new DetectorTag(detector);
            string error = null;
            st25.TranscieveMessageResponse += (response, e) => error = e;
            Adapter.EnableReaderMode(null, new ReaderCallback(st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);
            st25.Transcieve(messages.ToList(), false);
            tag.Enter(Adapter);
            Assert.True(SpinWait.SpinUntil(() => error != null, 30000));
            st25.StopScan();
            tag.Leave(Adapter);
            return error;
        }

        /// <summary>Reads a detector as a scan does: Snapshot0, its sensor snapshots and the model's setup messages.</summary>
        static T Scan<T>(T device, Detector detector) where T : BaseDevice
        {
            var messages = new List<ICommsMessage> { new Snapshot0() };
            for (int pair = 0; pair * 2 < device.SensorSlots.Count; pair++)
                messages.Add(new SensorSnapshot { SensorPair = (byte)pair });
            messages.AddRange(device.DeviceSetupMessages);
            Assert.Equal("", Tap(detector, messages.ToArray()));
            foreach (var snapshot in messages.OfType<SensorSnapshot>())
                snapshot.ResolveSensorDefinitions(device);
            device.Messages = messages;
            device.SerialNumber = ((Snapshot0)messages[0]).SerialNumber.Setting;
            device.isRealDevice = true;
            return device;
        }

        static byte[] Frame(byte command, byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = 2; frame[1] = command; frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            frame[frame.Length - 1] = (byte)frame.Take(frame.Length - 1).Sum(b => b);
            return frame;
        }

        static async Task<List<Compliance.Data.EventLog>> StoredEvents(IDevice device, int count)
        {
            int id = await Compliance.Data.Device.GetDeviceID(device);
            List<Compliance.Data.EventLog> events = null;
            for (int i = 0; i < 100 && (events == null || events.Count < count); i++)
            {
                await Task.Delay(50);
                events = await Compliance.Data.EventLog.GetEvents(id);
            }
            return events;
        }

        static async Task OpenDatabase()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            await Database.Instance.OpenDatabase();
            await Database.Instance.DB.ExecuteAsync("delete from \"EventLog\"");
            ComplianceData.Globals.Config = null;
        }

        [Fact]
        public void SST4_scan_reads_its_settings_and_a_written_change_is_kept_by_the_detector()
        {
            var detector = Load("sst4");
            var device = Scan(new SST4.Device { DeviceModel = 2 }, detector);
            var function = device.GetDeviceMessage<SST4.Comms.FunctionSettings>();
            Assert.Equal((false, true, false), (function.MonitorAlwaysOn, function.ZeroCalOnStart, function.SafeMode));
            Assert.Equal(0, device.GetDeviceMessage<SST4.Comms.UserSettings>().SelectedLanguage);
            Assert.Equal((ushort)30, device.GetDeviceMessage<ExpiryConfig>().BumpExpiryDays);
            Assert.Equal(new uint[] { 1, 44, 49, 47 }, Enumerable.Range(0, 4).Select(i => device.GetSlotCurrentSensor(i).SensorType));

            function.MonitorAlwaysOn = true;
            function.Sending = true;
            Assert.Equal("", Tap(detector, function));
            var again = new SST4.Comms.FunctionSettings();
            Assert.Equal("", Tap(detector, again));
            Assert.True(again.MonitorAlwaysOn && again.ZeroCalOnStart);
        }

        [Fact]
        public async Task SST4_event_log_is_paged_decoded_and_stored()
        {
            await OpenDatabase();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var detector = Load("sst4");
            var device = Scan(new SST4.Device { DeviceModel = 2, SerialNumber = "SST4EVT" }, detector);
            device.SerialNumber = "SST4EVT";
            await Compliance.Data.Device.GetDeviceID(device);

            // As the home screens do: each page that wants more queues the next offset.
            var pages = new List<SST4.Comms.SST4AllEvents>();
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
            Assert.Equal(new[] { 8, 4, 0 }, pages.Select(p => p.NumberOfEvents));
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
            var data = new byte[24];
            data[0] = 10;
            BitConverter.GetBytes(t).CopyTo(data, 1);
            data[16] = 1;
            BitConverter.GetBytes(t + 60).CopyTo(data, 17);
            data[21] = 0x42; data[22] = 0x0E;
            var page = new SST4.Comms.SST4AllEvents();
            Assert.True(page.SetResponse(Frame(0x62, data)));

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
            Assert.All(device.Setup.Select(g => g.CreateView(device, null)), Assert.NotNull);

            var function = new SST4.ViewModels.FunctionSettingsViewModel(device, null);
            Assert.True(function.ZeroCalOnStart && function.ShowSafeMode && !function.ShowInertMode);
            function.MonitorAlwaysOn = true;
            Assert.Contains(device.GetDeviceMessage<SST4.Comms.FunctionSettings>(), device.Changes);

            var bump = new SST4.ViewModels.BumpAndCalibrationViewModel(device, null);
            Assert.Equal(((ushort)30, (ushort)180, "Slow"), (bump.BumpExpiryInterval, bump.CalExpiryInterval, bump.BumpSpeedLabel));
            Assert.False(bump.FilterVisible);
            bump.CalExpiryInterval = 90;
            Assert.Contains(device.GetDeviceMessage<ExpiryConfig>(), device.Changes);

            var health = new SST4.ViewModels.HealthDataViewModel(device, null);
            Assert.Equal(("100", "5.0°C    41.0°F"), (health.DaysOn, health.MinimumTemperature));
            Assert.Equal("S4000002", health.sensor2.SerialNumber);
            Assert.Equal("", health.PumpFlow);
        }

        [Fact]
        public void SST4_pump_settings_page_starts_from_the_pump_values_read()
        {
            var pump = "\"15\": \"20 9001 2C01 5802 F401 C800 6400 000000000000 50554D50303030303031\", \"30\": \"7D00 5000\",";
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
            Assert.Equal(("12.5", "8.0"), (new SST4.ViewModels.HealthDataViewModel(device, null).PumpFlow, new SST4.ViewModels.HealthDataViewModel(device, null).PumpCurrent));
        }

        [Fact]
        public void SST4_health_scores_battery_age_and_pcb()
        {
            var device = Scan(new SST4.Device { DeviceModel = 2 }, Load("sst4"));
            // As the maintenance scan does, the service information of Snapshot1 is held on its own.
            var service = device.GetDeviceMessage<Snapshot1>().ServiceInformation;
            device.Messages.Add(service);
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
                crc = (ushort)((crc >> 8) | (crc << 8));
                crc ^= b;
                crc ^= (ushort)((crc & 0xff) >> 4);
                crc ^= (ushort)(crc << 12);
                crc ^= (ushort)((crc & 0xff) << 5);
            }
            return crc;
        }

        [Fact]
        public void SST4_firmware_upgrade_sends_each_block_with_its_CRC_and_ends_with_the_serial_secret()
        {
            var firmware = Path.Combine(Path.GetTempPath(), "sst4-" + Guid.NewGuid().ToString("N") + ".bin");
            var image = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(firmware, image);
            var info = new UpgradeInfo { DeviceType = 5, FirmwarePath = firmware, FirmwareVersion = "01.21" };
            var listener = new Listener();
            var upgrader = new SST4.Upgrader();
            upgrader.PrepareUpgrade(info, UpgradeMethods.Dock, listener, null);
            upgrader.StartUpgrade(info, UpgradeMethods.Dock, listener, null);
            Assert.True(listener.StartNFC_);

            // The detector stand-in answers the snapshot; the upgrade commands are answered here.
            var detector = Load("sst4");
            ushort crc = 0x1D0F;
            var blocks = new List<byte[]>();
            ushort secret = 0;
            var pending = new List<ICommsMessage>(upgrader.PrepareNFCMessages());
            while (pending.Count > 0)
            {
                var m = pending[0];
                pending.RemoveAt(0);
                var request = m.GetBytes(CommsChannel.NFC, true);
                var data = request.Skip(3).Take(request[2]).ToArray();
                byte[] reply;
                switch (request[1])
                {
                    case 0x69: reply = Frame(0x69, BitConverter.GetBytes(crc)); break;
                    case 0x68: blocks.Add(data); crc = Crc(crc, data); reply = Frame(0x68, BitConverter.GetBytes(crc)); break;
                    case 0x67: secret = BitConverter.ToUInt16(data, 0); reply = Frame(0x67, Encoding.ASCII.GetBytes("01.21,01.05")); break;
                    default: reply = detector.Handle(request); break;
                }
                Assert.True(m.SetResponse(reply));
                pending.InsertRange(0, m.FollowUpMessages);
            }

            Assert.Equal(image, blocks.SelectMany(b => b));
            Assert.Equal(new[] { 128, 72 }, blocks.Select(b => b.Length));
            var serial = new byte[16];
            Encoding.ASCII.GetBytes("50800042").CopyTo(serial, 0);
            Assert.Equal(Crc(crc, serial), secret);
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
            // One session of three readings 10 s apart, stored as a block of two and a block of one.
            var start = new DateTime(2024, 3, 1, 8, 0, 0).ToTimeStamp();
            var summary = new byte[90];
            BitConverter.GetBytes(start).CopyTo(summary, 3);
            BitConverter.GetBytes(start + 20).CopyTo(summary, 7);
            summary[11] = 10;
            summary[45] = 1;
            summary[88] = 1; summary[89] = 1;
            string Reading(int i) => Convert.ToHexString(BitConverter.GetBytes(start + 10 * (uint)i)) + "D200" + Convert.ToHexString(BitConverter.GetBytes((ushort)(10 + i))) + "0000000000000000000000000000";
            var device = Scan(new SST4.Device { DeviceModel = 2 }, Load("sst4"));
            string Config(int n) { var c = device.GetSlotCurrentSensor(n); c.Sending = true; var f = c.GetBytes(CommsChannel.NFC, true); return Convert.ToHexString(f, 3, f[2]); }
            var detector = Load("sst4",
                "\"60\": \"0100\", \"61/000000\": \"" + Convert.ToHexString(summary) + "\", \"61/000001\": \"" + Config(0) + Config(1) + "\", \"61/000002\": \"" + Config(2) + Config(3) + "\"," +
                "\"64/00000000\": \"" + Reading(0) + Reading(1) + "\", \"64/00000200\": \"" + Reading(2) + "\", \"29\": \"00\",",
                "\"61\": 3, \"64\": 4,");
            var extractor = (SST4.DataLog.LogExtractor)device.LogExtractor;

            var listed = new List<ILogSession>();
            var list = new Snapshot0();
            using (extractor.ExtractSessions(list, UpgradeMethods.Dock).Subscribe(p => listed.Add(p.LogSession)))
                Assert.Equal("", Tap(detector, list));
            var session = (SST4.Comms.SST4SessionData)Assert.Single(listed);
            Assert.Equal((3, 10), (session.NumberSavedReadings, session.Interval));

            var progress = new List<ILogProgress>();
            var download = new Snapshot0();
            using (extractor.ExtractLogSession(device, download, UpgradeMethods.Dock, listed, download).Subscribe(p => progress.Add(p)))
                Assert.Equal("", Tap(detector, download));
            Assert.True(progress.Last().Finished && !progress.Last().Failed);
            string path = Assert.Single(DependencyService.Get<ISave>().ReadLogSessionFiles("SST4-02"));
            Assert.Equal("508000422024-03-01-080000.sess", Path.GetFileName(path));
            var log = ComplianceData.DataLog.Read(path);
            Assert.Equal(9, log.Header.Channels.Count);
            Assert.Equal(new[] { "10", "11", "12" }, log.Values.Select(v => v.Values[0].Value));

            var delete = new Snapshot0();
            extractor.DeleteAllLogs(device, delete);
            Assert.Equal("", Tap(detector, delete));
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
            Assert.True(await device.SaveSettings(path));

            var loaded = new SST4.Device { DeviceModel = 3 };
            Assert.True(await loaded.LoadSettings(new FileIndex { FullPath = path, Name = "pump" }));
            Assert.True(loaded.GetDeviceMessage<SST4.Comms.FunctionSettings>().InertMode);
            Assert.Equal(4, loaded.GetDeviceMessage<SST4.Comms.UserSettings>().SelectedLanguage);
            Assert.Empty(loaded.Changes);
            File.Delete(path);
        }
    }
}
