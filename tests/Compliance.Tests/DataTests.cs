/*
 * Runs the data layer against a real SQLite database in a temporary folder. Open points
 * XDG_DATA_HOME there, opens Database.Instance and empties the tables a test is about to use,
 * because every test in the class shares the one file. Detector is a DispatchProxy IDevice, made
 * through Create, that answers four property getters and throws on any other member. Tests cover
 * settings, event history, gas bottles, per-device-type config and NFC PIN policy, session files
 * and CSV export, passwords, factory reset, and the cloud client against a local CloudServer.
 * Several tests set ComplianceData.Globals.Config to null, before or after, so one test's loaded
 * config does not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Compliance.Data;
using ComplianceCloud;
using ComplianceData;
using ComplianceInterfaces;
using Xunit;

namespace Compliance.Tests
{
    public class DataTests
    {
        /// <summary>A detector that only tells its type, model, name and serial number.</summary>
        public class Detector : DispatchProxy
        {
            public int Type;
            public string Serial;

            /// <summary>
            /// Getters reach the proxy as get_ calls. DeviceModel is always 0 and Name is "Detector
            /// " plus the type, for example "Detector 261". Any other member throws.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                switch (method.Name)
                {
                    case "get_DeviceType": return Type;
                    case "get_DeviceModel": return 0;
                    case "get_Name": return "Detector " + Type;
                    case "get_SerialNumber": return Serial;
                }
                throw new NotSupportedException(method.Name);
            }

            /// <summary>
            /// Each call gives a new proxy with its own type and serial number, so two detectors
            /// made here are told apart by those two values.
            /// </summary>
            public static IDevice Create(int type, string serial)
            {
                IDevice device = DispatchProxy.Create<IDevice, Detector>();
                var d = (Detector)(object)device;
                d.Type = type;
                d.Serial = serial;
                return device;
            }
        }

        /// <summary>
        /// Made once per test run, with a new Guid, so runs never share a database. All tests in
        /// this class use the same folder.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceDataTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Opens the database in a temporary app data folder, with the tables a test uses emptied.
        /// </summary>
        static async Task Open(params Type[] empty)
        {
            // Set before OpenDatabase because the database path is taken from it; the first test
            // asserts the file is compliance.db3 in this folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            await Database.Instance.OpenDatabase();
            Assert.True(Database.Instance.IsOpen);
            foreach (var t in empty)
                await Database.Instance.DB.ExecuteAsync("delete from \"" + t.Name + "\"");
        }

        [Fact]
        public async Task Database_opens_its_file_in_the_app_data_folder_with_every_table_and_backs_it_up()
        {
            await Open();
            Assert.Equal(Path.Combine(AppData, "compliance.db3"), Database.Instance.DatabasePath);
            var tables = await Database.Instance.DB.QueryScalarsAsync<string>("select name from sqlite_master where type = 'table'");
            foreach (var t in new[] { "Configuration", "Password", "Device", "BLEDevice", "EventLog", "FileIndex", "GasBottle", "BottleGas",
                "DeviceLinkConfig", "ComplianceConfig", "EnforcerConfig", "EnforcerSetup", "EnforcerCalibration", "EnforcerPorts", "UpgradeInfo" })
                Assert.Contains(t, tables);

            // The backup goes next to the database as the same path plus ".bak".
            await Database.Instance.BackupDatabase();
            Assert.True(File.Exists(Database.Instance.DatabasePath + ".bak"));
        }

        [Fact]
        public async Task A_setting_is_stored_under_one_name_for_its_writer_and_its_reader()
        {
            await Open(typeof(Configuration));
            var c = new Configuration();
            // A setting that was never written gives the fallback passed in (-1 here), and a
            // missing bool reads as false.
            Assert.Equal(-1, await c.GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));
            Assert.False(await c.GetSettingAsBool(Configuration.SettingTypes.CACHE_DATA));

            // The install pages write the mode and the settings page the switches; the start and housekeeping read them.
            await c.SetSetting(Configuration.SettingTypes.OperatingMode, 2);
            await c.SetSetting(Configuration.SettingTypes.CACHE_DATA, true);
            // Writing OperatingMode a second time replaces its row. The two settings therefore
            // leave exactly two rows, and fresh Configuration objects read the stored values.
            await c.SetSetting(Configuration.SettingTypes.OperatingMode, 1);
            Assert.Equal(1, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));
            Assert.True(await new Configuration().GetSettingAsBool(Configuration.SettingTypes.CACHE_DATA));
            Assert.Equal(2, await Database.Instance.DB.Table<Configuration>().CountAsync());
        }

        [Fact]
        public async Task Event_history_keeps_the_newest_100_of_a_device_skips_repeats_and_deletes_older_ones()
        {
            await Open(typeof(Device), typeof(EventLog));
            // Clears any config an earlier test loaded before events are added.
            ComplianceData.Globals.Config = null;
            var sst = Detector.Create(261, "SN100");
            var other = Detector.Create(2, "SN200");
            // The scan records 5 as the device's last connection time, which the row later shows.
            await Compliance.Data.Device.DeviceScanned(sst, 5);
            await sst.SetDeviceUser("Alice");

            var start = new DateTime(2024, 1, 1, 12, 0, 0);
            // Hours 0 to 101 give 102 events, and the repeat of hour 101 follows. Had the repeat
            // been stored, the newest 100 would start at "3"; events[0] being "2" shows it was
            // skipped.
            for (int i = 0; i < 102; i++)
                await EventLog.AddEvent(sst, start.AddHours(i).ToTimeStamp(), "Bump", i.ToString(), 1);
            await EventLog.AddEvent(sst, start.AddHours(101).ToTimeStamp(), "Bump", "101", 1);
            await EventLog.AddEvent(other, start.ToTimeStamp(), "Cal", "pass", 0);

            var devices = await Compliance.Data.Device.GetDevices();
            Assert.Equal(2, devices.Count);
            var row = devices.Single(d => d.SerialNumber == "SN100");
            Assert.Equal(("Alice", 5u, "Detector 261"), (row.LastUser, row.LastConnectionTime, row.DeviceName));
            Assert.Equal(row.ID, await Compliance.Data.Device.GetDeviceID(sst));

            var events = await EventLog.GetEvents(row.ID);
            Assert.Equal(100, events.Count);
            Assert.Equal("2", events[0].Detail);
            Assert.Equal(start.AddHours(101), events[99].Date);
            Assert.Equal("101", (await EventLog.GetLastDeviceEvent(sst)).Detail);

            // Events before hour 50 go, which leaves hours 50 to 101, 52 events. The other
            // device's only event, at hour 0, goes too.
            await EventLog.DeleteOlder(start.AddHours(50));
            Assert.Equal(52, (await EventLog.GetEvents(row.ID)).Count);
            Assert.Empty(await EventLog.GetEvents(await Compliance.Data.Device.GetDeviceID(other)));
        }

        [Fact]
        public async Task Gas_bottle_is_saved_loaded_packed_unpacked_and_deleted()
        {
            await Open(typeof(GasBottle), typeof(BottleGas));
            // The mix label and the packed text are formatted with the current culture, so it is
            // fixed for exact comparisons.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var bottle = new GasBottle { Name = "Quad mix", PortNumber = "P-7", LotNumber = "LOT42", ExpireDate = new DateTime(2031, 7, 1),
                Volume = 58, MaxPressure = 1000, PressureWarning = 150, Precision = 1 };
            var options = BottleGas.GasOptions().ToList();
            var co = options.First(g => g.ASCIIGasName == "CO");
            var h2s = options.First(g => g.ASCIIGasName == "H2S");
            h2s.Concentration = 12.5;
            bottle.AddGas(co);
            bottle.AddGas(h2s);
            bottle.AddGas(options.First(g => g.IsBalanceGas && g.ASCIIGasName == "N2"));
            await bottle.Save();

            var loaded = await GasBottle.Load(bottle.ID);
            Assert.Equal(3, loaded.Gasses.Count);
            // CO was added without a concentration, yet the label shows 100 ppm for it. The N2
            // balance gas does not appear in the label.
            Assert.Equal("100 ppm CO, 12.5 ppm H₂S", loaded.MixLabel);
            Assert.False(loaded.IsPureN2);

            string packed = loaded.GetPacked();
            // The packed form is a 134-character string that unpacks to the same fields and packs
            // back to the same text.
            Assert.Equal(134, packed.Length);
            var unpacked = GasBottle.FromPacked(packed);
            Assert.Equal((bottle.Name, bottle.PortNumber, bottle.LotNumber, bottle.ExpireDate, 58, 1000, 150, 1),
                (unpacked.Name, unpacked.PortNumber, unpacked.LotNumber, unpacked.ExpireDate, unpacked.Volume, unpacked.MaxPressure, unpacked.PressureWarning, unpacked.Precision));
            Assert.Equal(loaded.MixLabel, unpacked.MixLabel);
            Assert.Equal("ppm", unpacked.Gasses[1].Units);
            Assert.Equal(packed, unpacked.GetPacked());
            // Changing the first character or dropping it makes the text unreadable, and
            // FromPacked gives null rather than throwing.
            Assert.Null(GasBottle.FromPacked("R" + packed.Substring(1)));
            Assert.Null(GasBottle.FromPacked(packed.Substring(1)));

            await loaded.Delete();
            Assert.Null(await GasBottle.Load(bottle.ID));
            // Deleting a bottle also removes its gas rows.
            Assert.Empty(await BottleGas.Load(bottle.ID));
        }

        [Fact]
        public async Task Device_type_loads_its_config_and_the_access_level_sets_the_NFC_PIN_policy()
        {
            await Open(typeof(Configuration), typeof(DeviceLinkConfig), typeof(ComplianceConfig), typeof(EnforcerConfig), typeof(EnforcerSetup));
            // The NFC PIN is stored as a setting and picked up by SetDeviceType(0), along with the
            // saved DeviceLinkConfig.
            await new Configuration().SetSetting(Configuration.SettingTypes.NFC_PIN, 4321);
            var stored = new DeviceLinkConfig { ComplianceURL = "http://127.0.0.1:9", ServerURL = "http://127.0.0.1:9/live", DeviceUID = "R1" };
            await stored.Save();

            await ComplianceData.Globals.SetDeviceType(0);
            Assert.Equal("R1", Assert.IsType<DeviceLinkConfig>(ComplianceData.Globals.Config).DeviceUID);
            Assert.Equal((true, 4321), (CommonComms.Globals.EnforceNFCPin, CommonComms.Globals.CurrentNFCPIN));
            Assert.Equal((stored.ComplianceURL, stored.ServerURL, "R1"), (ComplianceCloud.Globals.ComplianceURL, ComplianceCloud.Globals.ServerURL, ComplianceCloud.Globals.DeviceUID));
            // For type 0 the access level drives the PIN policy: Admin lifts enforcement and User
            // brings it back.
            ComplianceData.Globals.AccessLevel = Password.PasswordUses.Admin;
            Assert.False(CommonComms.Globals.EnforceNFCPin);
            ComplianceData.Globals.AccessLevel = Password.PasswordUses.User;
            Assert.True(CommonComms.Globals.EnforceNFCPin);

            await ComplianceData.Globals.SetDeviceType(1);
            Assert.IsType<ComplianceConfig>(ComplianceData.Globals.Config);
            ComplianceData.Globals.AccessLevel = Password.PasswordUses.User;
            // For type 1 even the User level leaves the NFC PIN unenforced.
            Assert.False(CommonComms.Globals.EnforceNFCPin);

            await ComplianceData.Globals.SetDeviceType(2);
            Assert.IsType<EnforcerConfig>(ComplianceData.Globals.Config);
            Assert.True(ComplianceData.Globals.IsEnforcer);
            Assert.NotNull(ComplianceData.Globals.EnforcerSetup);

            // A type of -1 loads no config at all.
            await ComplianceData.Globals.SetDeviceType(-1);
            Assert.Null(ComplianceData.Globals.Config);
        }

        [Fact]
        public void Datalog_session_is_written_read_back_and_exported_to_CSV_with_each_alarm_under_its_own_channel()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var log = new DataLog();
            log.Header.StartDate = new DateTime(2024, 3, 5, 9, 30, 0);
            log.Header.Interval = 30;
            log.Header.Model = "SST4";
            log.Header.SerialNumber = "SN9";
            // Channel 1 gave no header, so channel 2 sits at position 1.
            log.Header.Channels.Add(new DatalogChannelHeader { Channel = 0, Label = "O2", Units = "%VOL" });
            log.Header.Channels.Add(new DatalogChannelHeader { Channel = 2, Label = "H2S", Units = "ppm" });
            var alarms = new DatalogAlarms { Channel = 2, AckMode = "Latched", ResetMode = "Manual" };
            alarms.Alarm.Add(new DatalogAlarmValue { AlarmType = "Low", Value = "10", Units = "ppm" });
            log.Header.Alarms.Add(alarms);
            var point = new DatalogPoint { TimeStamp = log.Header.StartDate };
            point.Values.Add(new DatalogValue { Channel = 0, Value = "20.9" });
            point.Values.Add(new DatalogValue { Channel = 2, Value = "0" });
            log.Values.Add(point);
            // The event comes one minute before the first reading. In the CSV it gets its own time
            // row with an empty value column and "Event-Detail" text.
            log.Events.Add(new EventLog { TimeStamp = log.Header.StartDate.AddMinutes(-1).ToTimeStamp(), Event = "On", Detail = "x" });

            // The session file goes in a DataLogs folder under the test's app data folder, and the
            // CSV is written beside it.
            string path = Path.Combine(Directory.CreateDirectory(Path.Combine(AppData, "DataLogs")).FullName, "SN9.sess");
            File.WriteAllBytes(path, log.SerializeToStream().ToArray());

            var read = DataLog.Read(path);
            // Both channel headers, the single reading and the single event come back from the
            // file.
            Assert.Equal(("SST4", 2, 1, 1), (read.Header.Model, read.Header.Channels.Count, read.Values.Count, read.Events.Count));
            Assert.Equal(log.EndTime, read.EndTime);

            string csv = DataLog.ConvertToCSV(path);
            Assert.Equal(Path.ChangeExtension(path, "csv"), csv);
            var lines = File.ReadAllLines(csv);
            Assert.Contains(Language.ResX.AppResources.Sensor + ",\"H2S\"", lines);
            Assert.Contains("Low,10,ppm", lines);
            // The date, then the time, then one column per channel header in order: O2 20.9, then
            // H2S 0.
            Assert.Contains("05 Mar 2024,09:30:00,20.9,0", lines);
            Assert.Contains("05 Mar 2024,09:29:00,,On-x", lines);
        }

        [Fact]
        public async Task Passwords_get_defaults_once_and_are_checked_for_one_use_or_the_first_of_several()
        {
            await Open(typeof(Password));
            var pm = new PasswordManager();
            // The defaults include "setup", "user" and "factory" for their uses.
            await pm.CreateDefaults();
            Assert.True(await pm.CheckPassword("setup", Password.PasswordUses.Setup));
            Assert.False(await pm.CheckPassword("user", Password.PasswordUses.Setup));
            // With several uses the first one whose password matches is returned, and None if none
            // match, as with "admin" here.
            Assert.Equal(Password.PasswordUses.User, await pm.CheckPassword("user", Password.PasswordUses.Service, Password.PasswordUses.User));
            Assert.Equal(Password.PasswordUses.None, await pm.CheckPassword("admin", new[] { Password.PasswordUses.Service, Password.PasswordUses.User }));

            await pm.UpdatePassword(Password.PasswordUses.Service, "s3rv1ce");
            // A second CreateDefaults keeps the changed service password and adds no rows, leaving
            // five in all.
            await pm.CreateDefaults();
            Assert.True(await pm.CheckServicePassword("s3rv1ce"));
            Assert.False(await pm.CheckServicePassword("service"));
            Assert.True(await pm.CheckFactoryPassword("factory"));
            Assert.Equal(5, await Database.Instance.DB.Table<Password>().CountAsync());
        }

        [Fact]
        public async Task Factory_reset_clears_devices_events_configs_and_the_mode_but_keeps_other_settings()
        {
            await Open(typeof(Configuration), typeof(Device), typeof(EventLog));
            ComplianceData.Globals.Config = null;
            var device = Detector.Create(1, "SN1");
            await EventLog.AddEvent(device, 1000, "Bump", "Pass", 1);
            await new DeviceLinkConfig().Save();
            await new ComplianceConfig().Save();
            await new EnforcerConfig().Save();
            await new Configuration().SetSetting(Configuration.SettingTypes.OperatingMode, 0);
            await new Configuration().SetSetting(Configuration.SettingTypes.NFC_PIN, 77);

            // Devices, events and all three config tables are emptied. OperatingMode is removed so
            // it reads as missing (-1), while the NFC PIN of 77 survives.
            await Factory.FactoryReset();

            var db = Database.Instance.DB;
            Assert.Equal(0, await db.Table<Compliance.Data.Device>().CountAsync() + await db.Table<EventLog>().CountAsync()
                + await db.Table<DeviceLinkConfig>().CountAsync() + await db.Table<ComplianceConfig>().CountAsync() + await db.Table<EnforcerConfig>().CountAsync());
            Assert.Equal(-1, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));
            Assert.Equal(77, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.NFC_PIN));
        }

        [Fact]
        public async Task Cloud_client_registers_pings_posts_events_and_live_readings_to_the_configured_server()
        {
            await Open(typeof(Configuration), typeof(Device), typeof(EventLog), typeof(DeviceLinkConfig));
            using (var server = new CloudServer.Server())
            {
                server.Start(0);
                var config = new DeviceLinkConfig { UseCloud = true, ComplianceURL = server.BaseUrl, ServerURL = server.BaseUrl + "/live" };
                await config.Save();
                await ComplianceData.Globals.SetDeviceType(0);

                var comms = new Communicator();
                var register = new ReaderRegisterData { Location = "Bay 1", ModeID = 0 };
                // Each request is hashed before sending. The server records whether each hash
                // checked out, and the last assert requires every checked one to be correct.
                register.AddHash();
                var registered = comms.Send<ReaderRegisterResponse>(ComplianceCloud.Globals.RegisterURL, register);
                Assert.Equal(ReaderRegisterResponse.ResponseCodes.Success, registered.ResponseCode);
                // The UID is saved and the device type loaded again, so
                // ComplianceCloud.Globals.DeviceUID carries it for the calls that follow.
                config.DeviceUID = registered.UID;
                await config.Save();
                await ComplianceData.Globals.SetDeviceType(0);

                var ping = new ReaderPingData { UID = registered.UID };
                ping.AddHash();
                Assert.Equal(ReaderPingResponse.ResponseCodes.Success, (await comms.SendAsync<ReaderPingResponse>(ComplianceCloud.Globals.PingURL, ping)).ResponseCode);
                // An unknown route gives null rather than an exception.
                Assert.Null(await comms.SendAsync<ReaderPingResponse>("/No/Such/Route", ping));

                // With the cloud config loaded, adding an event posts it. It has reached the
                // server by the time AddEvent completes, since it is read straight afterwards.
                await EventLog.AddEvent(Detector.Create(261, "SN5"), 1000, "Bump", "Pass", 1);
                var posted = Assert.Single(server.Events);
                Assert.Equal((registered.UID, "SN5", "Bump"), (posted.ReaderUID, posted.SerialNumber, posted.Event));

                var pinger = new PingServer();
                var status = new TaskCompletionSource<bool>();
                // TrySetResult keeps only the first status; later updates from the running pinger
                // are ignored. The wait is limited to 20 seconds.
                pinger.ServerStatusUpdate += s => status.TrySetResult(s.Available);
                pinger.Start();
                Assert.True(await status.Task.WaitAsync(TimeSpan.FromSeconds(20)));
                pinger.Stop();

                Assert.True(await new Dockster().SendLog(new RemoteLog { serial = "SN5", ch_count = "1", ch1 = "20.9", D = "05/03/2024 09:30:00" }));
                Assert.Equal("SN5", (string)Assert.Single(server.LiveLogs)["serial"]);
                // Only requests the server checked a hash for are asserted on.
                Assert.All(server.Requests.Where(r => r.HashOk.HasValue), r => Assert.True(r.HashOk.Value));
            }
            // Clears the static config that points at this server, which is disposed once the
            // using block ends.
            ComplianceData.Globals.Config = null;
        }
    }
}
