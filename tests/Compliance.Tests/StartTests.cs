/*
 * Starts the whole app once for all StartTests facts and drives its start-up paths. StartedApp,
 * the class fixture, sets the data folder, starts a local cloud server, reports permissions as
 * done, starts App and records the first screen shown. The facts then work through the mode
 * chooser, factory reset, the compliance, enforcer and device link wizards, and the password menu;
 * the enforcer fact attaches a USB dock and the enforcer and device link facts present detectors
 * over NFC. Restart closes the shown screen, forgets the device type and installs a new MainPage
 * so the splash reads the mode from the database again, and Opened waits until a view's model
 * holds the main page. The facts share one app and database, so each first resets or sets the
 * operating mode it relies on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Hardware.Usb;
using Android.Nfc;
using Compliance.Data;
using Compliance.Droid;
using Compliance.Interfaces;
using ComplianceInterfaces;
using Compliance.ViewModels.Menu;
using Compliance.Views;
using Compliance.Views.InstallViews;
using GasDetector;
using Hoho.Android.UsbSerial.Driver;
using Hoho.Android.UsbSerial.Extensions;
using NFCComms;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;
using HomeView = Compliance.Views.ComplianceMode.HomeView;

namespace Compliance.Tests
{
    /// <summary>
    /// The app started on a fresh database as MainActivity starts it (the permission request
    /// answered, then the App, whose start shows the main page), with the cloud server stand-in on
    /// 127.0.0.1. The activities themselves are left out: their USB and NFC receivers would stay
    /// registered for the tests that run later.
    /// </summary>
    public class StartedApp : IDisposable
    {
        /// <summary>
        /// Public and static so the app data folder is one location for the whole fixture.
        /// </summary>
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceStartTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This server is the one the compliance wizard registers with; its BaseUrl is what the
        /// wizard is given.
        /// </summary>
        public readonly CloudServer.Server Cloud = new CloudServer.Server();
        /// <summary>
        /// Captured before any fact runs, because the first fact to run may change the shown
        /// screen.
        /// </summary>
        public readonly View FirstScreen;

        public StartedApp()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            Cloud.Start(0);
            FormsHost.Init();
            // Permissions are reported done, so start-up goes on without asking for them.
            DependencyService.RegisterSingleton<IPermissionChecker>(new PermissionChecker { IsPermissionsDone = true });
            var app = new App();
            Xamarin.Forms.Application.Current = app;
            // SendStart runs the App's start, which shows the main page.
            app.SendStart();
            // Waits up to 30 for the mode chooser without asserting it; the first fact checks
            // FirstScreen's type.
            FormsHost.RunUntil(() => StartTests.Shown is InitialSetupView, 30);
            FirstScreen = StartTests.Shown;
        }

        public void Dispose()
        {
            (StartTests.Shown as IPage)?.Close();
            // The access level goes back to None and the cloud server is stopped.
            ComplianceData.Globals.AccessLevel = ComplianceData.Password.PasswordUses.None;
            Cloud.Dispose();
        }
    }

    public class StartTests : IClassFixture<StartedApp>
    {
        /// <summary>
        /// Fetched once from the Android NFC system service for the tags and reader mode.
        /// </summary>
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;
        /// <summary>
        /// The USB manager the dock is attached to and the serial driver probe searches.
        /// </summary>
        static readonly UsbManager Usb = (UsbManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.UsbService);
        readonly StartedApp _app;

        public StartTests(StartedApp app)
        {
            _app = app;
        }

        /// <summary>The view the main page shows.</summary>
        public static View Shown => ((Grid)(Xamarin.Forms.Application.Current?.MainPage as ContentPage)?.Content)?.Children.LastOrDefault();

        /// <summary>Runs the app until the view's model keeps the main page shown (its Open stores it after loading the config, off the main thread).</summary>
        static void Opened(View view)
        {
            // The model's private _pageContainer is read by reflection, so this check depends on
            // that field's name.
            var container = typeof(ViewModels.BaseViewModel).GetField("_pageContainer", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(FormsHost.RunUntil(() => container.GetValue(view.BindingContext) == Xamarin.Forms.Application.Current.MainPage));
        }

        /// <summary>The app started again: no mode known until the splash reads it from the database.</summary>
        static async Task<View> Restart()
        {
            (Shown as IPage)?.Close();
            // Device type -1 means no mode is known, so the splash has to read it from the
            // database.
            await ComplianceData.Globals.SetDeviceType(-1);
            Xamarin.Forms.Application.Current.MainPage = new MainPage();
            Assert.True(FormsHost.RunUntil(() => !(Shown is SplashView), 30));
            return Shown;
        }

        [Fact]
        public async Task First_start_with_no_mode_shows_the_mode_chooser_and_a_factory_reset_goes_back_to_it()
        {
            // The fixture's first screen on an empty database is the mode chooser.
            Assert.IsType<InitialSetupView>(_app.FirstScreen);

            // Writing mode 1 straight to the configuration makes the restart land on the
            // compliance home.
            await new Configuration().SetSetting(Configuration.SettingTypes.OperatingMode, 1);
            var home = Assert.IsType<HomeView>(await Restart());
            Opened(home);
            // Factory reset from the home returns the app to the chooser.
            home.Model.FactoryReset.Execute(null);

            Assert.True(FormsHost.RunUntil(() => Shown is InitialSetupView));
            // With -1 as the default, this holds whether the reset removes the setting or sets it
            // to -1.
            Assert.Equal(-1, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));
        }

        [Fact]
        public async Task Compliance_wizard_registers_with_the_cloud_lands_on_its_home_and_a_restart_returns_there()
        {
            // The reset makes the restart show the chooser whatever earlier facts stored.
            await Data.Factory.FactoryReset();
            var chooser = Assert.IsType<InitialSetupView>(await Restart());
            chooser.Model.SetupCompliance.Execute(null);
            var page1 = Assert.IsType<CompliancePage1>(Shown);
            Opened(page1);
            page1.Model.Config.StationName = "Gate 3";
            page1.Model.Config.UseCloud = true;
            page1.Model.Next.Execute(null);
            var page2 = Assert.IsType<CompliancePage2>(Shown);
            Opened(page2);
            Assert.Equal("Gate 3", page2.Model.Config.StationName);
            // Pointing the URL at the fixture's server lets the save register there.
            page2.Model.Config.ComplianceURL = _app.Cloud.BaseUrl;
            page2.Model.Save.Execute(null);

            // Saving is done when the home is shown and no popup remains, within 15.
            Assert.True(FormsHost.RunUntil(() => Shown is HomeView && PopupNavigation.Instance.PopupStack.Count == 0, 15));
            // Exactly one reader registered with the server.
            var reader = Assert.Single(_app.Cloud.Readers);
            var saved = await ComplianceConfig.Load();
            // The stored device UID is the one the server issued.
            Assert.Equal((reader.UID, "Gate 3"), (saved.DeviceUID, saved.StationName));
            // Mode 1 is the compliance mode stored by the wizard.
            Assert.Equal(1, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));

            // A restart reads the saved mode and station back from the database.
            Assert.IsType<HomeView>(await Restart());
            Assert.Equal("Gate 3", ((Compliance.ViewModels.ComplianceMode.HomeViewModel)Shown.BindingContext).Station);
        }

        [Fact]
        public async Task Menu_opens_for_the_level_of_the_password_given()
        {
            // The operating mode and station name are written directly, so this fact needs no
            // wizard.
            await new Configuration().SetSetting(Configuration.SettingTypes.OperatingMode, 1);
            var config = await ComplianceConfig.Load();
            config.StationName = "Menu test";
            await config.Save();
            var home = Assert.IsType<HomeView>(await Restart());
            // The station name is loaded after the home opens, so the fact waits for it.
            Assert.True(FormsHost.RunUntil(() => home.Model.Station == "Menu test"));
            Opened(home);
            home.Model.Menu.Execute(null);
            // The password model is taken from the view PageFactory returns for MenuPassword.
            var password = (MenuPasswordViewModel)PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuPassword>().BindingContext;

            password.Password.Password = "wrong";
            // A wrong password leaves Next disabled for the whole second the check runs.
            Assert.False(FormsHost.RunUntil(() => password.EnableNext, 1));
            // The factory password is the master password: the first level asked for, with factory access.
            password.Password.Password = "factory";
            Assert.True(FormsHost.RunUntil(() => password.EnableNext));
            password.Next.Execute(null);
            Assert.Equal((ComplianceData.Password.PasswordUses.Service, true), (ComplianceData.Globals.AccessLevel, ComplianceData.Globals.IsFactoryAccess));
            // Opening the menu again asks for a password anew; the old one no longer enables Next.
            home.Model.Menu.Execute(null);
            Assert.False(FormsHost.RunUntil(() => password.EnableNext, 1));
            password.Password.Password = "setup";
            Assert.True(FormsHost.RunUntil(() => password.EnableNext));
            password.Next.Execute(null);

            Assert.Equal(ComplianceData.Password.PasswordUses.Setup, ComplianceData.Globals.AccessLevel);
            var menuView = (MenuViewModel)PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>().BindingContext;
            var menu = menuView.Menu;
            // The menu texts for Setup level, kept to compare after Back.
            var texts = menu.Select(m => m.Text).ToList();
            Assert.Contains(Language.ResX.AppResources.Application_Setting, texts);
            Assert.DoesNotContain(Language.ResX.AppResources.Calibration_Certificates, texts);
            // The User-level menu has fewer entries than the Setup-level one.
            Assert.True(ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Password.PasswordUses.User).Count < menu.Count);

            // The Application setting entry opens the settings view.
            menuView.ActionMenu.Execute(menu.Single(m => m.Text == Language.ResX.AppResources.Application_Setting));
            var settings = Assert.IsType<ComplianceLib.Views.ApplicationSettingsView>(Shown);
            Opened(settings);
            // Back reopens the menu for the level still held.
            ((ViewModels.BaseViewModel)settings.BindingContext).Back.Execute(null);
            // Back keeps the Setup level and the menu it showed.
            Assert.Equal(ComplianceData.Password.PasswordUses.Setup, ComplianceData.Globals.AccessLevel);
            Assert.Equal(texts, menuView.Menu.Select(m => m.Text));
            // Exit leaves the access level None.
            ((ViewModels.BaseViewModel)settings.BindingContext).Exit.Execute(null);
            // Exit clears the access level.
            Assert.Equal(ComplianceData.Password.PasswordUses.None, ComplianceData.Globals.AccessLevel);
        }

        /// <summary>The phone's NFC link as MainActivity sets it up: ST25 gets each tag the adapter finds.</summary>
        static void NFCReader()
        {
            // A new ST25 is created each call and its registration replaces any earlier one.
            var st25 = new ST25(Adapter);
            DependencyService.RegisterSingleton<IST25Communicator>(st25);
            Adapter.EnableReaderMode(null, new NFCCallback(st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);
        }

        [Fact]
        public async Task Enforcer_wizard_takes_the_password_and_the_docks_serial_registers_and_its_home_reads_a_docked_detector_into_the_gas_test()
        {
            NFCReader();
            // A bottle with an H₂S gas expiring a year from now, linked below to dock port 1.
            var bottle = new GasBottle { Name = "Cal mix", ExpireDate = DateTime.Now.AddYears(1) };
            bottle.AddGas(new BottleGas { GasName = "H₂S", Concentration = 25 });
            await bottle.Save();
            // The port table is emptied first so only port 1 is linked to a bottle.
            await Database.Instance.DB.DeleteAllAsync<EnforcerPorts>();
            await new EnforcerPorts { Port = 1, GasBottleID = bottle.ID }.Save();
            // The reset happens after the bottle and port are stored, and the restart then shows
            // the chooser.
            await Data.Factory.FactoryReset();
            var chooser = Assert.IsType<InitialSetupView>(await Restart());
            // An SST1 (H₂S), which the dock supports.
            var detector = new DetectorTag(Detector.Load(Path.Combine(AppContext.BaseDirectory, "data", "sst1.json")));
            // The dock plugged in, lid open, found as MainActivity finds it; a cloud of its own.
            var dock = new EnforcerDock.Dock { SerialNumber = "ENF000456" };
            // The cast to SerialComms gives access to usbManager and SetPort.
            var serial = (SerialComms)DependencyService.Get<ISerialComms>();
            serial.usbManager = Usb;
            Usb.Attach(dock.Device);
            // The probe must find exactly one driver, the dock's, and its first port is used.
            serial.SetPort((await new UsbSerialProber(UsbSerialProber.DefaultProbeTable).FindAllDriversAsync(Usb)).Single().Ports[0]);
            using var cloud = new CloudServer.Server();
            // A second server, separate from the fixture's, that this fact alone registers with;
            // the using disposes it.
            cloud.Start(0);
            try
            {
                chooser.Model.SetupEnforcer.Execute(null);
                var page0 = Assert.IsType<EnforcerPage0>(Shown);
                page0.Model.Password.Password = "user";
                // The user password is not enough for the enforcer wizard; the setup one is.
                Assert.False(FormsHost.RunUntil(() => page0.Model.EnableNext, 1));
                page0.Model.Password.Password = "setup";
                Assert.True(FormsHost.RunUntil(() => page0.Model.EnableNext));
                page0.Model.Next.Execute(null);
                var page1 = Assert.IsType<EnforcerPage1>(Shown);
                Opened(page1);
                page1.Model.Config.StationName = "Dock 1";
                page1.Model.Config.UseCloud = true;
                page1.Model.Config.ComplianceURL = cloud.BaseUrl;
                page1.Model.Next.Execute(null);
                var page2 = Assert.IsType<EnforcerPage2>(Shown);
                // Page 2 shows the serial number read from the dock, within 10.
                Assert.True(FormsHost.RunUntil(() => ((Grid)page2.Content).Children.OfType<Label>().Any(l => l.Text == "ENF000456"), 10));
                page2.Model.Save.Execute(null);

                Assert.True(FormsHost.RunUntil(() => Shown is Compliance.Views.Enforcer.HomeView && PopupNavigation.Instance.PopupStack.Count == 0, 15));
                var home = (Compliance.Views.Enforcer.HomeView)Shown;
                Assert.True(FormsHost.RunUntil(() => home.Model.Station == "Dock 1"));
                var reader = Assert.Single(cloud.Readers);
                // The registration carries the dock's serial number, and the enforcer config keeps
                // the station name.
                Assert.Equal(("ENF000456", "Dock 1"), (reader.EnforcerSerialNumber, (await EnforcerConfig.Load()).StationName));
                // Mode 2 is the enforcer mode.
                Assert.Equal(2, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));

                // A detector put in the dock is read when the lid closes, calibration records and all.
                dock.Put(detector, Adapter);
                dock.LidShut = true;
                Assert.True(FormsHost.RunUntil(() => Shown is ComplianceLib.Views.CalAndBump.GasTest, 30));
                Assert.Equal("50700042", CommonDevice.Globals.CurrentDevice.SerialNumber);
                // The gas test carries the detector's calibration records.
                Assert.NotEmpty(CommonDevice.Globals.CurrentGasTest.CalibrationData);
            }
            finally
            {
                // Cleanup runs even when an assert fails: the detector is lifted, popups removed,
                // the ping stopped, the port cleared, the dock detached and the device type
                // forgotten, so later facts do not see the dock.
                dock.Lift();
                foreach (var popup in PopupNavigation.Instance.PopupStack.ToList())
                    await PopupNavigation.Instance.RemovePageAsync(popup, false);
                USBComms.PingEnforcer.Instance.Stop();
                serial.Port = null;
                Usb.Detach(dock.Device);
                await ComplianceData.Globals.SetDeviceType(-1);
            }
        }

        [Fact]
        public async Task DeviceLink_wizard_lands_on_its_home_and_a_detector_tapped_there_opens_its_compliance_view()
        {
            // The NFC reader is needed for the home's tap.
            NFCReader();
            await Data.Factory.FactoryReset();
            var chooser = Assert.IsType<InitialSetupView>(await Restart());
            chooser.Model.SetupDeviceLink.Execute(null);
            var page1 = Assert.IsType<DeviceLinkPage1>(Shown);
            Opened(page1);
            page1.Model.Config.StationName = "Van 7";
            page1.Model.Next.Execute(null);
            var page2 = Assert.IsType<DeviceLinkPage2>(Shown);
            // Saving page 2 finishes the wizard; the fact waits for the device link home.
            page2.Model.Save.Execute(null);
            Assert.True(FormsHost.RunUntil(() => Shown is Compliance.Views.DeviceLink.HomeView));
            var home = (Compliance.Views.DeviceLink.HomeView)Shown;
            // Mode 0 is the device link mode.
            Assert.Equal(0, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));
            Assert.True(FormsHost.RunUntil(() => home.Model.Station == "Van 7"));

            Opened(home);
            var detector = new DetectorTag(Detector.Load(Path.Combine(AppContext.BaseDirectory, "data", "pdmpro.json")));
            // The tap command opens the NFC popup; the detector is presented once it is up.
            home.Model.TapForNFC.Execute(null);
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.Any(p => p is ComplianceLib.Popups.NFCPopup)));
            detector.Enter(Adapter);
            try
            {
                // Reading the detector opens its compliance view within 15.
                Assert.True(FormsHost.RunUntil(() => Shown is ComplianceLib.Views.ComplianceViews.ComplianceView, 15));
                Assert.Equal("50200042", CommonDevice.Globals.CurrentDevice.SerialNumber);
                // The result stays up for a few seconds, then the home screen returns.
                Assert.True(FormsHost.RunUntil(() => Shown is Compliance.Views.DeviceLink.HomeView, 10));
            }
            finally
            {
                // The detector is taken away whether or not the asserts passed.
                detector.Leave(Adapter);
            }
        }
    }
}
