/*
 * Exercises the detector model in PDMPRO.Device against the shared sensor catalogue: raw-value
 * conversion, gas tables, health scoring, settings pages, event-log decoding, XML settings files
 * and compliance matching. Most tests build a fresh device with Pdm, change one or two messages
 * and read the result back through the device's own accessors. Tests that touch storage first call
 * Open, which points the data folder at a per-run temporary directory, opens the shared Database
 * singleton and empties the named tables. CommonDevice.Globals holds the current device and gas
 * test process-wide, so tests that set them put null back before they finish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonComms;
using CommonDevice;
using Compliance.Data;
using ComplianceInterfaces;
using Language.ResX;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// One folder per test run, named with a fresh GUID, so rows written by an earlier run are
        /// never read back; all tests in this class share it.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceDeviceTests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Each call sets the process-wide data-folder variable again, because EnforcerScreenTests
        /// sets the same variable to its own folder. The types passed in name tables to empty,
        /// which relies on each table being named after its class.
        /// </summary>
        static async Task Open(params Type[] empty)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            await Database.Instance.OpenDatabase();
            Assert.True(Database.Instance.IsOpen);
            foreach (var t in empty)
                await Database.Instance.DB.ExecuteAsync("delete from \"" + t.Name + "\"");
        }

        /// <summary>
        /// Wraps a payload in a frame of the form start byte 2, command, length, payload, checksum.
        /// For example, a 128-byte event page sent with command 0x75 gives a 132-byte frame with
        /// frame[2] = 128.
        /// </summary>
        static byte[] Frame(byte command, byte[] data)
        {
            var frame = new byte[data.Length + 4];
            // The length byte keeps only the low 8 bits of data.Length.
            frame[0] = 2; frame[1] = command; frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            int cs = 0;
            // The checksum is the sum of every byte before it, truncated to 8 bits by the cast on
            // the next line.
            for (int i = 0; i < frame.Length - 1; i++) cs += frame[i];
            frame[frame.Length - 1] = (byte)cs;
            return frame;
        }

        /// <summary>A PDM+ PRO with default settings, its two slots fitted with O₂ (ID 70) and CO₂ (ID 43).</summary>
        static PDMPRO.Device Pdm(string serial = "502123")
        {
            var device = new PDMPRO.Device { SerialNumber = serial };
            device.CreateDefaultSettings();
            var snapshot = device.GetDeviceMessage<SensorSnapshot>();
            // Slot 0 is fitted with sensor ID 70 and slot 1 with ID 43; Single throws if a slot
            // offers either ID more than once or not at all.
            snapshot.Sensor0.ResetSensor(device, snapshot.Sensor0.SensorDefinition, device.SensorSlots[0].OptionalSensors.Single(f => f.ID == 70));
            snapshot.Sensor1.ResetSensor(device, snapshot.Sensor1.SensorDefinition, device.SensorSlots[1].OptionalSensors.Single(f => f.ID == 43));
            // Clears the changes the set-up recorded, so tests that inspect Changes see only their
            // own edits.
            device.ClearChanges();
            return device;
        }

        [Fact]
        public void Sensor_catalogue_converts_raw_values_both_ways_and_names_error_codes()
        {
            // Makes the number formatting behind "20.9 %Vol" use a dot as the decimal separator.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Every sensor ID must appear exactly once in the catalogue.
            Assert.All(SensorDefinitions.Sensors.GroupBy(f => f.ID), g => Assert.Single(g));
            Assert.Equal(ComplianceType.AsH3, SensorDefinitions.Sensors.Single(f => f.ID == 69).ComplianceType);

            var o2 = SensorDefinitions.Sensors.Single(f => f.ID == 70);
            // O₂ raw values are hundredths: 2.05 becomes 205, and 2090 is shown as 20.9.
            Assert.Equal(205, o2.DoubleToValue(2.05));
            Assert.Equal("20.9 %Vol", o2.ValueToString(2090));
            // 0x8001 is an error code, not a reading: it converts to NaN and has a message, while
            // an ordinary reading such as 2090 has an empty message.
            Assert.True(double.IsNaN(o2.ValueToDouble(0x8001, out _)));
            Assert.Equal(AppResources.WarmingUp, o2.ErrorValue(0x8001));
            Assert.Equal("", o2.ErrorValue(2090));

            var co2 = SensorDefinitions.Sensors.Single(f => f.ID == 43);
            // CO₂ raw values are tenths of the ppm reading: 5000 ppm is stored as 500 and read
            // back as 5000 with units "ppm".
            Assert.Equal(500, co2.DoubleToValue(5000));
            Assert.Equal(5000, co2.ValueToDouble(500, out string units));
            Assert.Equal("ppm", units);
        }

        [Fact]
        public void Gas_tables_give_LEL_and_all_gas_sensors_their_gases_with_only_Custom_editable()
        {
            var lel = (IGasSensorDefinition)SensorDefinitions.Sensors.Single(f => f.ID == 1);
            // The LEL sensor lists its gases in the same order as LELGasTable, and only the entry
            // labelled "Custom" has a response factor that is not fixed.
            Assert.Equal(LELGasTable.Instance.Table.Select(g => g.Label), lel.GasOptions.Select(g => g.Label));
            Assert.Equal("Custom", lel.GasOptions.Single(g => !g.isFixedCF).Label);
            var xs = (IGasSensorDefinition)SensorDefinitions.Sensors.Single(f => f.ID == 51);
            // Sensor ID 51 offers the 32 gas IDs from 101 to 132 in order.
            Assert.Equal(Enumerable.Range(101, 32), xs.GasOptions.Select(g => g.ID));

            // A config read back by gas name finds its gas and factor in the table.
            var config = new SensorConfig { SensorType = 1, SensorDefinition = (ISensorDefinition)lel, GasName = "Propane" };
            config.ResolveGas();
            // Propane resolves to gas ID 2 with factor 100.
            Assert.Equal(2, config.GasID);
            Assert.Equal(100u, config.ResponseFactor);

            // A slot reset to a gas sensor takes its first gas's factor.
            var device = Pdm();
            var slot = device.GetDeviceMessage<SensorSnapshot>().Sensor0;
            slot.ResponseFactor = 250;
            // Resetting the slot replaces the 250 set above with the factor of the first gas in
            // the LEL table.
            slot.ResetSensor(device, slot.SensorDefinition, (ISensorDefinition)lel);
            Assert.Equal(100u, slot.ResponseFactor);
        }

        [Fact]
        public async Task The_current_detector_is_recorded_as_scanned_only_when_it_is_a_real_one()
        {
            // Starts with an empty Device table, so the counts below include only rows written by
            // this test.
            await Open(typeof(Compliance.Data.Device));
            var file = Pdm("502FILE");
            await CommonDevice.Globals.SetCurrentDevice(file);
            Assert.Same(file, CommonDevice.Globals.CurrentDevice);
            // A device loaded from a file, whose isRealDevice is left unset, becomes current but
            // writes no Device row.
            Assert.Empty(await Compliance.Data.Device.GetDevices());

            var real = Pdm("502777");
            real.isRealDevice = true;
            await CommonDevice.Globals.SetCurrentDevice(real);
            var row = Assert.Single(await Compliance.Data.Device.GetDevices());
            // The row stores the device type number, serial and the name the device reports.
            Assert.Equal((2, "502777", "PDM+ PRO"), (row.DeviceType, row.SerialNumber, row.DeviceName));
            Assert.InRange(row.LastConnectionTime.TimeStampToDateTime(), DateTime.Now.AddMinutes(-1), DateTime.Now);
            // Clears the process-wide current device so later tests do not pick it up.
            await CommonDevice.Globals.SetCurrentDevice(null);
        }

        [Fact]
        public void Gas_test_builds_bump_and_calibration_messages_from_the_bottle_the_step_and_the_factory_flag()
        {
            var device = Pdm();
            // MaximumTime set here should come back as both the bump time and the calibration test
            // time.
            device.GetDeviceMessage<BumpConfig>().MaximumTime = 45;
            CommonDevice.Globals.SetCurrentDevice(device).Wait();
            var bottle = new GasBottle();
            bottle.AddGas(new BottleGas { GasName = "CO₂", Concentration = 5000 });
            // SensorMap 3 selects slots 0 and 1 as bits 0 and 1; IsFactory should carry into the
            // calibration message.
            var test = new GasTestOperation { SelectedBottle = bottle, IsBump = true, SensorMap = 3, IsFactory = true };

            var co2 = SensorHelper.GetSlotCurrentSensor(device, 1);
            // The bottle holds only CO₂, so the CO₂ slot can be calibrated from it and the O₂ slot
            // cannot.
            Assert.True(test.CanCalibrateSensor(co2, SensorDefinitions.Sensors.Single(f => f.ID == 43)));
            Assert.False(test.CanCalibrateSensor(SensorHelper.GetSlotCurrentSensor(device, 0), SensorDefinitions.Sensors.Single(f => f.ID == 70)));

            BumpControl bump = test.BuildBumpControlMessage();
            Assert.Equal(45, bump.MaximumTime);
            // The bottle's 5000 ppm goes into the bump message as raw value 500, with the gas's
            // response factor of 100.
            Assert.Equal(500, bump.GetSensorConcentration(1));
            Assert.Equal(100, bump.GetSensorResponseFactor(1));

            // Fresh air for O₂ is 20.9 %Vol; the span of CO₂ comes from the bottle.
            test.IsBump = false;
            // FreshAirMap 1 zeroes slot 0 and SpanMap 2 spans slot 1.
            test.FreshAirMap = 1;
            test.SpanMap = 2;
            CalControl2 cal = test.BuildCalControl2Message();
            Assert.True(cal.IsFactory);
            Assert.Equal(45, cal.TestTime);
            // Slot 0's fresh-air zero is 2090 (20.9 %Vol in hundredths); slot 1 is not zeroed, so
            // its entry is 0.
            Assert.Equal(new ushort[] { 2090, 0 }, cal.ZeroConcentrations);
            Assert.Equal(500, cal.SpanConcentrations[1]);

            // Makes the message look like a reply that has spanned channel bit 2, which is slot 1.
            cal.Sequence = 1;
            cal.SpanChannels = 2;
            test.AddCalCtrl2Result(cal);
            Assert.True(test.SensorHasBeenSpanned(1));
            // Spanning slot 1 alone does not satisfy AllSensorsSpanned for this argument.
            Assert.False(test.AllSensorsSpanned(2));
            CommonDevice.Globals.SetCurrentDevice(null).Wait();
        }

        [Fact]
        public void Health_score_adds_battery_bump_age_pcb_and_sensor_penalties_up_to_10()
        {
            var device = Pdm();
            // A 30-day bump expiry with bumps 45 days old (set below) makes the bump penalty
            // apply; a calibration expiry of 0 gives no calibration penalty.
            device.GetDeviceMessage<ExpiryConfig>().BumpExpiryDays = 30;
            device.GetDeviceMessage<ExpiryConfig>().CalExpiryDays = 0;
            foreach (var slot in new[] { 0, 1 })
                SensorHelper.GetSlotCurrentSensor(device, slot).LastBumpTime = DateTime.Now.AddDays(-45).ToTimeStamp();
            var service = new ServiceInformation
            {
                BatteryHealth = 66,
                FirstUse = DateTime.Now.AddDays(-800),
                PCBSerialNumber = "A3000123",
                SensorInformation = new List<SensorServiceInformation> { new SensorServiceInformation { SensorNumber = 0, Health = 1 } }
            };
            // The ServiceInformation message is added by hand, so the health provider reads it
            // from the device's message list.
            device.Messages.Add(service);

            // Battery 2, bump 1, calibration 0, age 1, PCB 2, sensors 1 + 10 (no record for sensor 1).
            Assert.Equal(10, device.HealthProvider.GetTotalHealth());
            // Adding a record for sensor 1 with health 0 removes its penalty of 10: the total
            // becomes 2+1+0+1+2+1+0 = 7, which is below the cap, where before it would have been
            // 17 and capped to 10.
            service.SensorInformation.Add(new SensorServiceInformation { SensorNumber = 1, Health = 0 });
            Assert.Equal(7, device.HealthProvider.GetTotalHealth());
            // The device has only slots 0 and 1, so slot 2 reports -1.
            Assert.Equal(-1, device.HealthProvider.GetSensorHealth(2));
        }

        [Fact]
        public void Function_settings_page_writes_its_edits_to_the_messages_and_tracks_them_as_changes()
        {
            var device = Pdm();
            int raised = 0;
            // Counts every raise of SettingChanged; the check allows more than one raise per edit.
            device.SettingChanged += d => raised++;
            var page = new PDMPRO.ViewModels.FunctionSettingsViewModel(device, null);

            page.SilenceMode = true;
            page.DatalogFullMode = true;
            // The interval is entered in days and stored in seconds: 30 × 86400 = 2,592,000.
            page.ComplianceInterval = 30;
            Assert.True(device.GetDeviceMessage<Indicators>().Silent);
            Assert.Equal(FullMode.Stop, device.GetDeviceMessage<LogConfig>().LogFullMode);
            Assert.Equal(30u * 86400, device.GetDeviceMessage<CommonComms.ComplianceConfig>().Interval);
            // Each of the three edits touches a different message, so three messages are marked as
            // changed.
            Assert.Equal(3, device.Changes.Count);
            Assert.True(raised >= 3);

            // Setting silence back to its default takes the Indicators message out of Changes
            // rather than leaving it marked.
            page.SilenceMode = false;
            Assert.DoesNotContain(device.GetDeviceMessage<Indicators>(), device.Changes);
            device.ClearChanges();
            Assert.Empty(device.Changes);
        }

        [Fact]
        public void Setup_pages_of_a_settings_file_build_their_views_on_the_device_messages()
        {
            // Xamarin.Forms must be initialised before any setup view is created.
            FormsHost.Init();
            var device = Pdm();
            Assert.Equal(new[] { "FileFunctionSetup", "DeviceIdentification", "FunctionSettings", "SensorSetup", "CalAndBump" }, device.Setup.Select(g => g.GetType().Name));
            // Only the first page, the file-function page, is marked as visible for files only.
            Assert.True(device.Setup[0].isVisibleForFileOnly);
            var views = device.Setup.Select(g => g.CreateView(device, null)).ToList();
            Assert.All(views, Assert.NotNull);

            // Views are in the order of device.Setup, so index 3 is the sensor setup page and
            // index 4 is calibration and bump.
            var sensors = (StackLayout)((CommonDevice.Views.SensorsSetting)views[3]).Content;
            // The second child of the sensor list is bound to slot 1, which holds CO₂.
            var co2 = (CommonDevice.ViewModels.SensorSettingViewModel)sensors.Children[1].BindingContext;
            Assert.Equal(("CO₂", "ppm"), (co2.SelectedSensorLabel, co2.Units));
            co2.Alarm1.IsEnabled = true;
            // Editing an alarm through the view model marks the slot's current sensor message as
            // changed.
            Assert.Contains(SensorHelper.GetSlotCurrentSensor(device, 1), device.Changes);

            var bump = (PDMPRO.Views.BumpAndCalibrationView)views[4];
            Assert.IsType<CommonDevice.ViewModels.EditValueModel>(bump.FindByName<Xamarin.Forms.View>("edtSensor0").BindingContext);
        }

        [Fact]
        public async Task Event_log_frames_are_decoded_and_stored_oldest_first()
        {
            // Empties both tables so that GetEvents returns only the events made here.
            await Open(typeof(Compliance.Data.Device), typeof(Compliance.Data.EventLog));
            // The events are decoded with no loaded configuration.
            ComplianceData.Globals.Config = null;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var start = new DateTime(2024, 3, 1, 8, 0, 0);
            // Builds one 8-byte log record: the event code in byte 0, the 4-byte timestamp in
            // bytes 1 to 4, and up to 3 extra bytes from byte 5.
            byte[] Record(PDMPRO.Comms.COMPLIANCE_LOG_EVENT e, DateTime t, params byte[] extra)
            {
                var r = new byte[8];
                r[0] = (byte)e;
                BitConverter.GetBytes(t.ToTimeStamp()).CopyTo(r, 1);
                extra.CopyTo(r, 5);
                return r;
            }
            // Each page holds 128 bytes, or 16 records; slots left as zeros do not count as
            // events.
            var page0 = new byte[128];
            Record(PDMPRO.Comms.COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_SWITCH_ON, start.AddHours(1)).CopyTo(page0, 0);
            Record(PDMPRO.Comms.COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_ALARM_1_FAIL, start.AddHours(2), 0x10, 0xF4, 0x01).CopyTo(page0, 8);
            var page1 = new byte[128];
            // The oldest event is on page 1, so sorting by time has to put it ahead of both events
            // on page 0.
            Record(PDMPRO.Comms.COMPLIANCE_LOG_EVENT.COMPLIANCE_LOG_EVENT_LOW_BATTERY, start, 0x42, 0x0E).CopyTo(page1, 0);

            var device = Pdm("502EVT");
            foreach (var (index, data) in new[] { (0, page0), (1, page1) })
            {
                var m = new PDMPRO.Comms.EventLog { Index = index };
                // 0x75 is the command the EventLog message accepts as its reply.
                Assert.True(m.SetResponse(Frame(0x75, data)));
                device.Messages.Add(m);
            }
            // The second record slot of page 1 is all zeros, so the message returns null for it.
            Assert.Null(((PDMPRO.Comms.EventLog)device.Messages.Last()).GetLogEntry(1));

            // ProcessEvents cannot be awaited: the device row is made first, then its events are polled.
            int id = await Compliance.Data.Device.GetDeviceID(device);
            device.ProcessEvents();
            List<Compliance.Data.EventLog> events = null;
            // Polls at 50 ms intervals, up to 100 times (about 5 seconds), until all three events
            // are stored.
            for (int i = 0; i < 100 && (events == null || events.Count < 3); i++)
            {
                await Task.Delay(50);
                events = await Compliance.Data.EventLog.GetEvents(id);
            }
            // Events are stored oldest first, regardless of which page holds them.
            Assert.Equal(new[] { "Low Battery", "Switch on", "Alarm" }, events.Select(e => e.Event));
            Assert.Equal("3.650V", events[0].Detail);
            Assert.Equal("CO₂ Alarm 1 tripped" + Environment.NewLine + " Value: 5000ppm", events[2].Detail);
            // The stored date round-trips exactly from the timestamp written into the record.
            Assert.Equal(start, events[0].Date);
        }

        [Fact]
        public async Task Settings_file_is_saved_as_XML_and_loaded_back_into_a_new_device()
        {
            var path = Path.Combine(Path.GetTempPath(), "pdm-" + Guid.NewGuid().ToString("N") + ".xml");
            var device = Pdm();
            device.Description = "Site A";
            device.GetDeviceMessage<FileFunction>().FileName = "site-a";
            device.GetDeviceMessage<Indicators>().Silent = true;
            SensorHelper.GetSlotCurrentSensor(device, 1).Alarms[0] = 150;
            // Passing a path writes the settings as XML; each sensor snapshot is written as an
            // element named after its type and index.
            Assert.True(await device.SaveSettings(path));
            Assert.Contains("<SensorSnapshot-0>", File.ReadAllText(path));

            var loaded = new PDMPRO.Device();
            Assert.True(await loaded.LoadSettings(new FileIndex { FullPath = path, Name = "site-a" }));
            // The loaded device holds the same message types in the same order as the saved one.
            Assert.Equal(device.Messages.Select(m => m.GetType()), loaded.Messages.Select(m => m.GetType()));
            Assert.Equal("site-a", loaded.GetDeviceMessage<FileFunction>().FileName);
            Assert.True(loaded.GetDeviceMessage<Indicators>().Silent);
            var co2 = loaded.GetSlotCurrentSensor(1);
            Assert.Equal((43u, (ushort)150), (co2.SensorType, co2.Alarms[0]));
            // Loading resolves sensor type 43 back to its catalogue definition, not just the
            // number.
            Assert.Equal(43, co2.SensorDefinition.ID);
            // The description is read from the file on its own, without loading the settings.
            Assert.Equal("Site A", await loaded.LoadDescription(path));

            // A missing file leaves the defaults, including the file function the callers use.
            Assert.False(await loaded.LoadSettings(new FileIndex { FullPath = path + ".missing" }));
            // After the failed load, FileFunction keeps its default empty name.
            Assert.Equal("", loaded.GetDeviceMessage<FileFunction>().FileName);
            File.Delete(path);
        }

        [Fact]
        public void Compliance_matches_the_sensors_the_reference_file_marks_and_copies_its_settings()
        {
            var reference = Pdm();
            var device = Pdm();
            SensorHelper.GetSlotCurrentSensor(device, 1).Alarms[0] = 150;
            // The reference does not mark sensor 2 for matching, so the different alarm in slot 1
            // is ignored and the match is exact.
            Assert.Equal(ComplianceMatch.Exact_Match, device.MatchComplianceSettings(reference).Response);

            reference.GetDeviceMessage<FileFunction>().Sensor2Match = true;
            ComplianceMatchResponse r = device.MatchComplianceSettings(reference);
            // With sensor 2 marked, the alarm difference gives response 1, which copying can
            // resolve.
            Assert.Equal((1, true), (r.Response, r.CanResolve));

            device.CopyComplianceSettings(reference);
            Assert.Equal(ComplianceMatch.Exact_Match, device.MatchComplianceSettings(reference).Response);
            // Copying records the slot's sensor as a change so that it gets written to the device.
            Assert.Contains(SensorHelper.GetSlotCurrentSensor(device, 1), device.Changes);

            // A different sensor cannot be resolved by copying.
            var other = SensorHelper.GetSlotCurrentSensor(reference, 1);
            // Fits sensor ID 0 into the reference's slot 1, so the two devices now differ in
            // sensor type.
            other.ResetSensor(reference, other.SensorDefinition, reference.SensorSlots[1].OptionalSensors.Single(f => f.ID == 0));
            Assert.Equal((-1, false), (device.MatchComplianceSettings(reference).Response, device.MatchComplianceSettings(reference).CanResolve));
        }
    }
}
