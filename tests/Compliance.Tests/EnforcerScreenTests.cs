/*
 * Drives the dock settings, port assignment, diagnostics, maintenance and firmware-upgrade screens
 * the way a user would, by opening pages through a container and tapping buttons on the
 * Xamarin.Forms main thread. The dock is plugged in over a USB serial port and polled by
 * PingEnforcer, and a detector tag is presented to the NFC adapter through the ST25 reader.
 * Storage is a database in a per-class temporary folder. Each step that the UI runs asynchronously
 * is awaited by polling with FormsHost.RunUntil or SpinWait, not by fixed delays. The constructor
 * wires up the services, and Dispose closes the page, clears popups and unplugs the dock and tag,
 * so each test starts from no device type, configuration or gas test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Hardware.Usb;
using Android.Nfc;
using CommonComms;
using Compliance.Data;
using Compliance.Droid;
using Compliance.Interfaces;
using ComplianceInterfaces;
using GasDetector;
using Hoho.Android.UsbSerial.Driver;
using Hoho.Android.UsbSerial.Extensions;
using Language.ResX;
using NFCComms;
using Rg.Plugins.Popup.Services;
using Syncfusion.XForms.ComboBox;
using UIBits.Controls;
using USBComms;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    using Views = ComplianceLib.Views;

    /// <summary>
    /// The Enforcer settings, diagnostics, maintenance and firmware upgrade screens, shown as the
    /// app's main page shows them, against the dock and detector stand-ins and a temporary database.
    /// </summary>
    public class EnforcerScreenTests : IDisposable
    {
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceEnforcerScreenTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The NFC and USB services are read once from the application context and shared by every
        /// test.
        /// </summary>
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;
        static readonly UsbManager Usb = (UsbManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.UsbService);

        /// <summary>Shows views as the app's main page does: closes the one shown, then opens the next with its data.</summary>
        class Container : IPageContainer
        {
            public ContentView Current;
            public event HandlePopupStateChange PopupStateChange;

            public void LoadContent(ContentView view) => LoadContent(view, null);

            /// <summary>
            /// Closes the page currently shown before opening the next one with its data, as the
            /// app's main page does; no_stack is not used.
            /// </summary>
            public void LoadContent(ContentView view, object page_data, bool no_stack = false)
            {
                (Current as IPage)?.Close();
                Current = view;
                (view as IPage)?.Open(this, page_data);
            }

            /// <summary>
            /// Popup requests do nothing here; tests reach popups through PopupNavigation.
            /// </summary>
            public void PopupContent(ContentView view) { }
            public void PopupContent(ContentView view, object page_data) { }
            public void PopdownContent() { }
            public void SetPopupContent(ContentView view, object page_data) { }
        }

        /// <summary>The screen dimming belongs to the activity, which these tests do not start.</summary>
        class Brightness : IBrightnessService
        {
            /// <summary>
            /// All members are empty, so screens can ask for brightness changes without an
            /// activity.
            /// </summary>
            public void SetBrightness(float brightness) { }
            public void ResetBrightness() { }
            public void SetOnBattery(bool onbattery) { }
        }

        readonly Container _container = new Container();
        readonly ST25 _st25 = new ST25(Adapter);
        /// <summary>
        /// The detector tag answers NFC requests from the settings in data/pdmpro.json beside the
        /// test binaries.
        /// </summary>
        readonly DetectorTag _detector = new DetectorTag(Detector.Load(Path.Combine(AppContext.BaseDirectory, "data", "pdmpro.json")));
        /// <summary>
        /// Set only by PlugDock, so Dispose detaches the dock only in tests that plugged it in.
        /// </summary>
        EnforcerDock.Dock _dock;

        /// <summary>
        /// Sets the data folder before any test in the class runs.
        /// </summary>
        static EnforcerScreenTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        }

        public EnforcerScreenTests()
        {
            // The polling loop, the diagnostics runner and the serial reader each hold a pool
            // thread while they wait, so the USB writes need spare ones to meet their timeout.
            ThreadPool.SetMinThreads(32, 32);
            FormsHost.Init();
            // Set again for each test because DeviceTests points the same process-wide variable at
            // its own folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            Database.Instance.OpenDatabase().Wait();
            StandInAppResources();
            DependencyService.RegisterSingleton<IBrightnessService>(new Brightness());
            DependencyService.RegisterSingleton<IST25Communicator>(_st25);
            // Reader mode passes each NFC-V tag the adapter sees to the ST25 callback, without the
            // NDEF check.
            Adapter.EnableReaderMode(null, new NFCCallback(_st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);
        }

        public void Dispose()
        {
            // Closing the page stops whatever polling or timers it started while it was open.
            OnMain(() => (_container.Current as IPage)?.Close());
            ClearPopups();
            _st25.StopScan();
            _detector.Leave(Adapter);
            if (_dock != null)
            {
                ((SerialComms)DependencyService.Get<ISerialComms>()).Port = null;
                Usb.Detach(_dock.Device);
            }
            // Resets the device type, configuration and gas test, which are process-wide, so the
            // next test starts without them.
            ComplianceData.Globals.SetDeviceType(0).Wait();
            ComplianceData.Globals.Config = null;
            CommonDevice.Globals.CurrentGasTest = null;
        }

        /// <summary>
        /// The colours and styles the screens name stand in here until the app's own resources
        /// exist; keys already there are kept.
        /// </summary>
        static void StandInAppResources()
        {
            // Resources need an Application, so one is created if none exists.
            if (Application.Current == null)
                Application.Current = new Application();
            var resources = Application.Current.Resources;
            foreach (var colour in new[] { "WGBlack", "WGWhite", "WGRed", "WGDarkGrey" })
                if (!resources.ContainsKey(colour))
                    resources[colour] = Color.Black;
            foreach (var style in new[] { "whiteLabel", "whiteSmallLabel", "whiteLargeLabel", "greyLabel", "greySmallLabel", "whiteComboBox", "redButton", "firmwareButton", "menuButtonWithIcon" })
                if (!resources.ContainsKey(style))
                    resources[style] = new Style(typeof(VisualElement));
        }

        /// <summary>As Enforcer, with the dock plugged in, lid shut, found as MainActivity finds it and polled as the app does.</summary>
        async Task PlugDock()
        {
            await ComplianceData.Globals.SetDeviceType(2);
            var serial = (SerialComms)DependencyService.Get<ISerialComms>();
            serial.usbManager = Usb;
            _dock = new EnforcerDock.Dock { LidShut = true };
            Usb.Attach(_dock.Device);
            // Probes the attached USB device with the default driver table and expects exactly one
            // driver, whose first port becomes the app's serial port.
            serial.SetPort((await new UsbSerialProber(UsbSerialProber.DefaultProbeTable).FindAllDriversAsync(Usb)).Single().Ports[0]);
            PingEnforcer.Instance.Start();
            // Waits up to 5000 ms for the first poll that sees the dock available with its lid
            // reported shut.
            Assert.True(SpinWait.SpinUntil(() => PingEnforcer.Instance.LastStatus.Available && PingEnforcer.Instance.SensorState.State?.Lid == true, 5000));
        }

        /// <summary>Does a user's step on the main thread and lets it finish, as taps and typing happen in the app.</summary>
        static void OnMain(Action action)
        {
            bool done = false;
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { action(); done = true; });
            Assert.True(FormsHost.RunUntil(() => done));
        }

        /// <summary>
        /// Opens a page made by PageFactory in the container and returns it as its concrete type.
        /// </summary>
        T Show<T>(object page_data = null) where T : ContentView, new()
        {
            OnMain(() => _container.LoadContent(PageFactory.Instance.GetView<T>(), page_data));
            return (T)_container.Current;
        }

        /// <summary>
        /// Walks the logical tree depth first, returning the element itself before its descendants,
        /// and yields every element of type T.
        /// </summary>
        static IEnumerable<T> Find<T>(Element element) where T : Element
        {
            var found = element is T t ? new[] { t } : Enumerable.Empty<T>();
            return found.Concat(((IElementController)element).LogicalChildren.SelectMany(Find<T>));
        }

        /// <summary>Clicks the view's button for the command once the button is enabled.</summary>
        static void Click(Element view, Command command)
        {
            // Single throws unless exactly one button in the view is bound to that command.
            var button = Find<Button>(view).Single(b => b.Command == command);
            Assert.True(FormsHost.RunUntil(() => button.IsEnabled));
            OnMain(button.SendClicked);
        }

        static void Answer(string button)
        {
            AlertPopup popup = null;
            Assert.True(FormsHost.RunUntil(() => (popup = PopupNavigation.Instance.PopupStack.OfType<AlertPopup>().LastOrDefault()) != null, 10));
            OnMain(popup.FindByName<Button>(button).SendClicked);
            Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.Contains(popup)));
        }

        static void ClearPopups()
        {
            // ToList takes a copy first, because removing pages changes the stack being walked.
            foreach (var popup in PopupNavigation.Instance.PopupStack.ToList())
                OnMain(() => PopupNavigation.Instance.RemovePageAsync(popup, false));
        }

        [Fact]
        public async Task Port_assignment_keeps_a_bottle_on_one_port_flashes_its_LED_while_picked_and_is_read_back()
        {
            await PlugDock();
            // Clears port assignments so the page starts with both ports unassigned.
            await Database.Instance.DB.DeleteAllAsync<EnforcerPorts>();
            foreach (string name in new[] { "Air", "Mix" })
            {
                var bottle = new GasBottle { Name = name };
                bottle.AddGas(new BottleGas { GasName = "O₂", Concentration = 20.9 });
                await bottle.Save();
            }

            var view = Show<Views.Enforcer.PortSetting>();
            var model = view.Model;
            // Waits until the page has found both ports and loaded its bottle list.
            Assert.True(FormsHost.RunUntil(() => model.ShowBottle2 && model.Bottles != null));
            var pickers = Find<SfComboBox>(view).ToList();
            GasBottle air = model.Bottles.Single(b => b.Name == "Air"), mix = model.Bottles.Single(b => b.Name == "Mix");

            // The first tap on port 1's picker button flashes that port's LED, which shows in the
            // dock's LED 2; the second tap, after a bottle is picked, turns it off.
            OnMain(Find<Button>(pickers[0]).Single().SendClicked);
            Assert.True(SpinWait.SpinUntil(() => _dock.Leds[2] == 0x17, 3000));
            OnMain(() => pickers[0].SelectedItem = air);
            OnMain(Find<Button>(pickers[0]).Single().SendClicked);
            Assert.True(SpinWait.SpinUntil(() => _dock.Leds[2] == 0, 3000));
            // Air is on port 1 already, so port 2 snaps back to Unassigned.
            OnMain(() => pickers[1].SelectedItem = air);
            // A bottle already assigned to port 1 cannot also go on port 2; the picker returns to
            // the entry with ID -1.
            Assert.True(FormsHost.RunUntil(() => (pickers[1].SelectedItem as GasBottle)?.ID == -1));
            OnMain(() => pickers[1].SelectedItem = mix);
            Click(view, model.Save);
            // Saving shows a popup to confirm the save; it is removed so later steps are not
            // blocked.
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.Count > 0));
            ClearPopups();

            var ports = await EnforcerPorts.Load();
            Assert.Equal(air.ID, ports.Single(p => p.Port == 1).GasBottleID);
            Assert.Equal(mix.ID, ports.Single(p => p.Port == 2).GasBottleID);
            // Loading the same view again makes it reread the assignments from the database.
            OnMain(() => _container.LoadContent(view));
            Assert.True(FormsHost.RunUntil(() => model.SelectedBottle2?.Name == "Mix"));
            Assert.Equal("Air", model.SelectedBottle1Label);
            Assert.False(model.IsBusy);
        }

        [Fact]
        public async Task Settings_saved_twice_keep_one_row_read_back_and_the_pump_speed_in_use()
        {
            await PlugDock();
            // Starts with no setup row, so the count at the end counts only rows this test saved.
            await Database.Instance.DB.DeleteAllAsync<EnforcerSetup>();
            var view = Show<Views.Enforcer.Settings>();
            // The settings page builds its two pages asynchronously; the setup page is one of
            // them.
            Assert.True(FormsHost.RunUntil(() => view.Model.Pages?.Count == 2));
            var setup = view.Model.Pages.OfType<Views.Enforcer.Setup>().Single().Model;
            foreach (int speed in new[] { 60, 80 })
            {
                OnMain(() => setup.PumpSpeed = speed);
                OnMain(() => view.Model.Save.Execute(null));
                Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.Count > 0));
                ClearPopups();
                // The save finishes after its popup appears, so the row is polled until it holds
                // the new speed.
                Assert.True(FormsHost.RunUntil(() => Database.Instance.DB.Table<EnforcerSetup>().FirstOrDefaultAsync().Result?.PumpSpeed == speed));
            }
            // The second save updates the row written by the first instead of adding another.
            Assert.Equal(1, await Database.Instance.DB.Table<EnforcerSetup>().CountAsync());
            // The speed last saved is also the one now held in ComplianceData.Globals.
            Assert.Equal(80, ComplianceData.Globals.EnforcerSetup.PumpSpeed);
        }

        /// <summary>Limits the dock stand-in's pump meets: 3 units of current per % speed open, 6 blocked, 0.1 kPa per % blocked.</summary>
        static async Task SaveDiagnosticLimits()
        {
            await Database.Instance.DB.DeleteAllAsync<EnforcerSetup>();
            await new EnforcerSetup
            {
                HighPumpSpeed = 100, LowPumpSpeed = 50, VacuumMeasureDelay = 100, CurrentLimit = 10, VacuumLimitKPA = 1,
                MinimumZeroVacuumKPA = -1, MaximumZeroVacuumKPA = 1, MinimumClosedVacuumKPA = 5, MaximumClosedVacuumKPA = 15,
                MaximumZeroSpeedVoltage = 5, MaximumOpen100PumpSpeedVolt = 400, MaximumStalled100PumpSpeedVolt = 700, MaximumStalled50PumpSpeedVolt = 400,
                MinimumLightIntensity = 10, MinimumLightPulses = 2, Frequency0_Min = 100, Frequency0_Max = 300, Frequency1_Min = 2000, Frequency1_Max = 4000,
                MinimumFreq0Amplitude = 5, MinimumFreq1Amplitude = 5,
            }.Save();
        }

        [Fact]
        public async Task Diagnostics_with_a_detector_alarming_in_the_dock_pass_and_save_the_calibration()
        {
            await PlugDock();
            await SaveDiagnosticLimits();
            // Each reading is inside its limit: the vibrator at 200 lies within 100–300, the
            // buzzer at 3000 within 2000–4000, both amplitudes are at least 5, and the light gives
            // 100 with 4 pulses against minimums of 10 and 2.
            _dock.VibratorFrequency = 200; _dock.VibratorAmplitude = 40;
            _dock.BuzzerFrequency = 3000; _dock.BuzzerAmplitude = 60;
            _dock.AlarmLight = 100; _dock.AlarmLightPulses = 4;
            _detector.Enter(Adapter);
            // The alarm test also records its checks into the current gas test, which it needs.
            CommonDevice.Globals.CurrentGasTest = new CommonDevice.GasTestOperation();
            // Counts existing calibration rows so the check below can expect exactly one more.
            int saved = await Database.Instance.DB.Table<EnforcerCalibration>().CountAsync();

            var view = Show<Views.Enforcer.Diagnostics>();
            var model = view.Model;
            Click(view, model.Start);
            // The run waits up to 60 for an overall result to appear.
            Assert.True(FormsHost.RunUntil(() => !string.IsNullOrEmpty(model.OverallResult), 60));

            Assert.Equal(AppResources.Pass, model.OverallResult);
            // The first five checks report OK and the sixth, the alarm check with the detector,
            // reports Pass.
            Assert.All(model.CompletedTests.Take(5), t => Assert.Equal(AppResources.OK, t.Result));
            Assert.Equal(AppResources.Pass, model.CompletedTests[5].Result);
            Assert.True(FormsHost.RunUntil(() => Database.Instance.DB.Table<EnforcerCalibration>().CountAsync().Result == saved + 1));
            var calibration = await EnforcerCalibration.Load();
            // At 0.1 kPa per % blocked, 100% speed gives 10.0 kPa and 50% gives 5.0 kPa.
            Assert.Equal((10.0, 5.0), (calibration.Blocked100VacuumKPA, calibration.Blocked50VacuumKPA));
            // Halfway between the open and blocked currents.
            Assert.Equal((450, 225), (calibration.StallAlarm100, calibration.StallAlarm50));
        }

        [Fact]
        public async Task Diagnostics_losing_the_dock_mid_run_fail_and_save_no_calibration()
        {
            await PlugDock();
            await SaveDiagnosticLimits();
            int saved = await Database.Instance.DB.Table<EnforcerCalibration>().CountAsync();
            var view = Show<Views.Enforcer.Diagnostics>();
            var model = view.Model;
            Click(view, model.Start);
            // Waits until the second check is measuring pump current, so the dock is removed while
            // a run is under way.
            Assert.True(FormsHost.RunUntil(() => model.CompletedTests[1].Status == AppResources.MeasuringPumpCurrent, 10));

            ((SerialComms)DependencyService.Get<ISerialComms>()).Port = null;
            Usb.Detach(_dock.Device);
            // Cleared so Dispose does not detach the dock a second time.
            _dock = null;

            Assert.True(FormsHost.RunUntil(() => !string.IsNullOrEmpty(model.OverallResult), 30));
            Assert.Equal(AppResources.FailServiceNeeded, model.OverallResult);
            // After the failure, the page does not allow another run.
            Assert.True(FormsHost.RunUntil(() => !model.CanRun, 10));
            // A failed run writes no calibration.
            Assert.Equal(saved, await Database.Instance.DB.Table<EnforcerCalibration>().CountAsync());
        }

        [Fact]
        public async Task Maintenance_edit_of_a_sensor_serial_is_checked_as_typed_and_written_to_the_detector()
        {
            await ComplianceData.Globals.SetDeviceType(1);
            // The access level lets the maintenance screens edit and save.
            ComplianceData.Globals.AccessLevel = ComplianceData.Password.PasswordUses.Setup;
            var scan = Show<Views.Maintenance.MaintenanceScan>();
            // Starts the NFC scan before the tag enters, so the tag is found by that scan.
            OnMain(() => scan.Model.TapForNFC.Execute(null));
            _detector.Enter(Adapter);
            Assert.True(FormsHost.RunUntil(() => _container.Current is Views.Maintenance.MaintenanceDetail, 15));
            var detail = ((Views.Maintenance.MaintenanceDetail)_container.Current).Model;
            // Reads the detector's settings from the tag: sensor 1's serial, with two sensors
            // shown and no third.
            Assert.Equal("S0123456", detail.Sensor1.SerialNumber);
            Assert.True(detail.Sensor2.Visible);
            Assert.False(detail.Sensor3.Visible);

            OnMain(() => detail.Edit.Execute(null));
            var edit = Assert.IsType<Views.Maintenance.MaintenanceEdit>(_container.Current);
            var entry = edit.FindByName<Views.Maintenance.MaintenanceEditItem>("Sensor1").FindByName<CustomEntry>("editBox");
            OnMain(() => entry.Text = "S0L");
            // The entry turns red while the text fails the serial-number check and white once it
            // passes.
            Assert.Equal(Color.Red, entry.TextColor);
            OnMain(() => entry.Text = "S098765432");
            Assert.Equal(Color.White, entry.TextColor);
            OnMain(entry.SendCompleted);
            // Confirms the edit in the popup that Completed opens.
            Answer("btnYes");
            Assert.True(FormsHost.RunUntil(() => edit.Model.Sensor1.SensorConfig.SerialNumber == "S098765432"));
            // Back from editing shows the detail page with the edit, and Save there goes on from it.
            OnMain(Find<ImageButton>(edit).Single(b => b.Command == edit.Model.Back).SendClicked);
            Assert.IsType<Views.Maintenance.MaintenanceDetail>(_container.Current);
            Assert.Equal("S098765432", detail.Sensor1.SerialNumber);

            Click(_container.Current, detail.Save);
            var summary = Assert.IsType<Views.Common.ChangeSummary>(_container.Current);
            // The tag is taken away before Save and brought back afterwards, so the write must
            // wait for the tag to return.
            _detector.Leave(Adapter);
            OnMain(() => summary.Model.Save.Execute(null));
            _detector.Enter(Adapter);
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.OfType<AlertPopup>().Any(), 15));
            Assert.Equal(AppResources.SettingsUpdated, PopupNavigation.Instance.PopupStack.OfType<AlertPopup>().Single().Message);
            ClearPopups();

            // Reads sensor 0's configuration straight from the detector by sending an NFC request
            // to it, which checks what was actually written.
            var read = new SensorConfig { SensorNumber = 0 };
            Assert.True(read.SetResponse(_detector.Detector.Handle(read.GetBytes(CommsChannel.NFC, true))));
            Assert.Equal("S098765432", read.SerialNumber);

            // Exit leaves the access level None.
            OnMain(() => detail.Exit.Execute(null));
            Assert.Equal(ComplianceData.Password.PasswordUses.None, ComplianceData.Globals.AccessLevel);
        }

        /// <summary>The package maker's hash: SHA1 of the values joined, then the salt, in lower-case hex.</summary>
        static string Hash(params string[] values)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(string.Concat(values) + "n4p0l30n"))).ToLowerInvariant();
        }

        /// <summary>A .upg package for the dock (device type 640) whose image names version 0.46 on its first line.</summary>
        static void WriteDockPackage(string path)
        {
            // 300 bytes: the 5-byte version line, then 295 bytes counting 0 to 294, wrapped to 0
            // to 38 after 255.
            byte[] firmware = Encoding.ASCII.GetBytes("0.46\n").Concat(Enumerable.Range(0, 295).Select(i => (byte)i)).ToArray();
            string bootloader = ":00000001FF\n";
            uint fw = 0, bl = 0;
            // The firmware checksum is the plain byte sum: 210 for "0.46\n", 32640 for 0–255 and
            // 741 for 0–38, giving 33591.
            foreach (byte b in firmware) fw += b;
            // The bootloader checksum adds each character with the newlines removed: 58 + 7×48 +
            // 49 + 2×70 = 583.
            foreach (char c in bootloader.Replace("\n", "")) bl += c;
            string fwSum = Hash(fw.ToString()), blSum = Hash(bl.ToString());
            // The package hash covers device type, upgrade version, PCB, required app version,
            // then the firmware and bootloader versions with their checksums, in the order they
            // appear in the XML.
            string xml = "<?xml version=\"1.0\"?>\n<upgradeinfo><devicetype>640</devicetype><upgradeversion>0.46</upgradeversion><pcb>*</pcb><requiresapp>1.0</requiresapp>"
                + "<firmware><version>0.46</version><csum>" + fwSum + "</csum></firmware><bootloader><version>1.0</version><csum>" + blSum + "</csum></bootloader>"
                + "<hash>" + Hash("640", "0.46", "*", "1.0", "0.46", fwSum, "1.0", blSum) + "</hash></upgradeinfo>\n";
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("upgradeinfo.xml").Open()))
                    w.Write(xml);
                using (var s = zip.CreateEntry("firmware.bin").Open())
                    s.Write(firmware);
                using (var w = new StreamWriter(zip.CreateEntry("bootloader.hex").Open()))
                    w.Write(bootloader);
            }
        }

        [Fact]
        public async Task Dock_firmware_from_the_Downloads_folder_is_listed_its_notes_shown_and_upgraded_over_USB()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            // Points HOME at the test folder so the Downloads folder that is scanned is a private
            // one; the finally block restores it.
            Environment.SetEnvironmentVariable("HOME", Path.Combine(AppData, "home"));
            try
            {
                await PlugDock();
                await Database.Instance.DB.DeleteAllAsync<UpgradeInfo>();
                WriteDockPackage(Path.Combine(DependencyService.Get<IPathProvider>().DownloadsFolder, "dock.upg"));

                var list = Show<Views.Upgrader.UpgradeList>();
                Assert.True(FormsHost.RunUntil(() => list.Model.UpgradesViaUSB?.Count == 1, 10));
                // Listing the package takes it out of Downloads.
                Assert.Empty(Directory.GetFiles(DependencyService.Get<IPathProvider>().DownloadsFolder, "*.upg"));
                OnMain(() => list.FindByName<ListView>("usbList").SelectedItem = list.Model.UpgradesViaUSB[0]);
                Assert.True(FormsHost.RunUntil(() => _container.Current is Views.Upgrader.UpgradeNotes, 5));
                var notes = (Views.Upgrader.UpgradeNotes)_container.Current;
                // The notes page reads the dock's current version and serial over USB before
                // offering the upgrade.
                Assert.True(FormsHost.RunUntil(() => notes.Model.EnforcerVersion == "0.45" && notes.Model.EnforcerSerialNumber == "ENF000123"));
                // The package has no release notes, so the bundled placeholder is shown.
                Assert.NotNull(notes.Model.PdfDocumentStream);

                Click(notes, notes.Model.Upgrade);
                var upgrade = Assert.IsType<Views.Upgrader.FirmwareUpgrade>(_container.Current);
                Click(upgrade, upgrade.Model.Start);
                Answer("btnYes");
                // Switching to boot mode, then back to run mode, as the unit's prompts ask.
                Answer("btnCancel");
                Assert.True(FormsHost.RunUntil(() => !string.IsNullOrEmpty(upgrade.Model.Result)));

                Assert.Equal("Upgrade to V0.46 complete", upgrade.Model.Result);
                Assert.Equal("0.46", _dock.Firmware);
                // Once the upgrade finishes, the app returns to the upgrade list on its own.
                Assert.True(FormsHost.RunUntil(() => _container.Current is Views.Upgrader.UpgradeList, 8));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
            }
        }
    }
}
