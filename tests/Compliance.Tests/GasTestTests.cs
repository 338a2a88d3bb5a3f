/*
 * Drives the bump and calibration screens end to end on the Xamarin.Forms main loop, with each
 * screen's outcome checked on its model, the EventLog table and what CloudServer received.
 * InitializeAsync clears the tables and saves one two-gas bottle. It builds the DetectorTag,
 * registers ST25 as the IST25Communicator and puts the adapter in reader mode. It then registers a
 * station with the local CloudServer and sets the globals for Compliance mode, which DisposeAsync
 * resets. Each test loads a view into Container, runs its commands, waits with Shows for the next
 * screen, and goes through Tap for every NFC exchange, so the tag is offered only while the
 * screen's NFCPopup is up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Nfc;
using CommonComms;
using Compliance.Data;
using Compliance.Droid;
using Compliance.Interfaces;
using ComplianceCloud;
using ComplianceInterfaces;
using ComplianceLib.Popups;
using GasDetector;
using Language.ResX;
using NFCComms;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;
using CalAndBump = ComplianceLib.Views.CalAndBump;
using Certificates = ComplianceLib.Views.Certificates;

namespace Compliance.Tests
{
    /// <summary>
    /// The gas test screens as the app runs them: each view is loaded into a page container, its
    /// commands run as its buttons do, and every NFC exchange goes through ST25 to the detector
    /// stand-in, a PDMPRO with an O₂ (slot 1) and a CO₂ (slot 2) sensor, in Compliance mode with
    /// the cloud stand-in.
    /// </summary>
    public class GasTestTests : IAsyncLifetime
    {
        /// <summary>
        /// A new folder for each run, named with a GUID. It becomes XDG_DATA_HOME, so that paths
        /// resolved from that variable lie in a folder no other run uses.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceGasTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The adapter through which every tag in these tests is presented and taken away.
        /// </summary>
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;

        /// <summary>The main page's part: the view shown is closed before the next opens with its page data; home (no view here) only closes it.</summary>
        class Container : IPageContainer
        {
            /// <summary>
            /// The view now shown. Null means home, which is what the abort test waits for.
            /// </summary>
            public ContentView View;

            public void LoadContent(ContentView view) => LoadContent(view, null);

            /// <summary>
            /// The outgoing view's Close runs before the new view is assigned and opened, so one
            /// screen's teardown never overlaps the next one's Open. no_stack is not read.
            /// LoadContent(null) only closes the current view, and DisposeAsync relies on that.
            /// </summary>
            public void LoadContent(ContentView view, object page_data, bool no_stack = false)
            {
                (View as IPage)?.Close();
                View = view;
                (view as IPage)?.Open(this, page_data);
            }

            /// <summary>
            /// These members do nothing. The popups the tests watch go through PopupNavigation
            /// instead.
            /// </summary>
            public void PopupContent(ContentView view) { }
            public void PopupContent(ContentView view, object page_data) { }
            public void PopdownContent() { }
            public void SetPopupContent(ContentView view, object page_data) { }
            public event HandlePopupStateChange PopupStateChange;
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so no container, ST25 or server is shared
        /// between tests.
        /// </summary>
        readonly Container _container = new Container();
        readonly ST25 _st25 = new ST25(Adapter);
        readonly CloudServer.Server _server = new CloudServer.Server();
        /// <summary>
        /// Read when the instance is built, before InitializeAsync points the global at the local
        /// server, so that DisposeAsync can put the value back.
        /// </summary>
        readonly string _url = ComplianceCloud.Globals.ComplianceURL;
        DetectorTag _tag;

        public async Task InitializeAsync()
        {
            // Forms runs first, so the main loop exists before any view, binding or database call
            // needs it.
            FormsHost.Init();
            // Set before the database opens, so the per-run folder is already in place when paths
            // are resolved.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            await Database.Instance.OpenDatabase();
            // Emptied so that every test starts from zero. Start expects exactly one bottle, and
            // the tests count EventLog rows.
            foreach (var table in new[] { "GasBottle", "BottleGas", "EventLog", "Device" })
                await Database.Instance.DB.ExecuteAsync("delete from \"" + table + "\"");
            // Expiry is a year ahead, so the bottle can be chosen. Its 18 and 4000 are the values
            // the calibration test reads back as 18.0 %Vol and 4000 ppm.
            var bottle = new GasBottle { Name = "Cal mix", LotNumber = "L9", ExpireDate = DateTime.Now.AddYears(1), Precision = 1 };
            bottle.AddGas(new BottleGas { GasName = "O₂", Concentration = 18 });
            bottle.AddGas(new BottleGas { GasName = "CO₂", Concentration = 4000 });
            await bottle.Save();

            // The detector also holds its service information.
            _tag = new DetectorTag(SetupScreenTests.Load("pdmpro", root => root["commands"]["0E"] = "8090DF1E 00D68300 100E0000 0067C203 80DFA31A 00 50434231323334353637 42415437363534333231 5F 60090000 78000000 62 0000"));

            // Registered before any screen asks DependencyService for an IST25Communicator, so the
            // screens use this instance and the tags the adapter hands it.
            DependencyService.RegisterSingleton<IST25Communicator>(_st25);
            // NFCCallback passes each tag the adapter reports to _st25.
            Adapter.EnableReaderMode(null, new NFCCallback(_st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);

            // A registered station in Compliance mode, reporting to the cloud stand-in.
            _server.Start(0);
            ComplianceCloud.Globals.ComplianceURL = _server.BaseUrl;
            var register = new ReaderRegisterData { Location = "Bay 2", ModeID = 1 };
            // The hash is added before sending. The reply's UID then identifies this station in
            // both Config and the cloud globals.
            register.AddHash();
            string uid = new ComplianceCloud.Communicator().Send<ReaderRegisterResponse>(ComplianceCloud.Globals.RegisterURL, register).UID;
            await ComplianceData.Globals.SetDeviceType(1);
            ComplianceData.Globals.Config.UseCloud = true;
            ComplianceData.Globals.Config.DeviceUID = ComplianceCloud.Globals.DeviceUID = uid;
            ComplianceCloud.Globals.ComplianceURL = _server.BaseUrl;
            // Cleared so that no device from an earlier test is current when the first scan
            // starts.
            await CommonDevice.Globals.SetCurrentDevice(null);
        }

        public async Task DisposeAsync()
        {
            // Closes the last screen through Container, so its Close runs before the globals are
            // reset.
            _container.LoadContent(null);
            _st25.StopScan();
            _tag.Leave(Adapter);
            // The stack is copied first, because each removal changes PopupStack.
            foreach (var popup in PopupNavigation.Instance.PopupStack.ToList())
                await PopupNavigation.Instance.RemovePageAsync(popup, false);
            await ComplianceData.Globals.SetDeviceType(0);
            ComplianceData.Globals.Config = null;
            ComplianceCloud.Globals.ComplianceURL = _url;
            _server.Dispose();
            await CommonDevice.Globals.SetCurrentDevice(null);
        }

        /// <summary>Runs the app until the container shows a T.</summary>
        T Shows<T>(double seconds = 5) where T : ContentView
        {
            // The failure message names the expected and the shown view, which shows where the
            // flow stopped.
            Assert.True(FormsHost.RunUntil(() => _container.View is T, seconds), typeof(T).Name + " expected, " + _container.View?.GetType().Name + " shown");
            return (T)_container.View;
        }

        /// <summary>One NFC exchange a screen starts: the detector is held to the phone once the popup is up and taken away when it has gone.</summary>
        void Tap(Action start)
        {
            start();
            // The tag must not arrive before the popup's scan is open, so the test waits for an
            // NFCPopup first.
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.Any(p => p is NFCPopup)));
            // InField is set before TagEntered, so the tag answers the reads that follow.
            _tag.InField = true;
            Adapter.TagEntered(_tag.Tag);
            // Up to 30 s, because the whole exchange runs before the popup closes.
            Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.Any(p => p is NFCPopup), 30));
            _tag.Leave(Adapter);
        }

        /// <summary>Taps on a screen until the detector has finished its run and the screen has moved on.</summary>
        void TapUntilFinished(ContentView screen, Action tap)
        {
            // At most five taps, each followed by up to 1 s for the screen to change. If the
            // screen is still shown after the fifth, the loop just ends and the caller's next
            // Shows fails.
            for (int i = 0; i < 5 && _container.View == screen; i++)
            {
                Tap(tap);
                FormsHost.RunUntil(() => _container.View != screen, 1);
            }
        }

        /// <summary>The gas test screen starts a bump or calibration; the bottle is chosen and confirmed with a tap that starts the detector.</summary>
        CalAndBump.Bumping Start(Func<ComplianceLib.ViewModels.CalAndBump.GasTest, Command> button)
        {
            var gasTest = (CalAndBump.GasTest)PageFactory.Instance.GetView<CalAndBump.GasTest>();
            _container.LoadContent(gasTest);
            // button picks the model's Bump or Calibrate command, so one path serves both tests.
            button(gasTest.Model).Execute(null);
            var select = Shows<CalAndBump.SelectGasBottle>();
            // Waits for the bottle list to load. The count is exactly one because InitializeAsync
            // cleared the table and saved one bottle.
            Assert.True(FormsHost.RunUntil(() => select.Model.ExistingBottles?.Count == 1));
            select.Model.SelectedGasBottle = select.Model.ExistingBottles[0];
            select.Model.Confirm.Execute(null);
            var confirm = Shows<CalAndBump.GasBottleConfirm>();
            // The tap button must be shown before TapForNFC runs.
            Assert.True(confirm.Model.ShowTap);
            Tap(() => confirm.Model.TapForNFC.Execute(null));
            return Shows<CalAndBump.Bumping>();
        }

        /// <summary>A calibration from the gas test screen: fresh air done, zero skipped, span done, then Next reads the result.</summary>
        void CalibrateToResult()
        {
            // Calibration needs Service access, so it is set before Start. The abort test shows
            // that going home resets it to None.
            ComplianceData.Globals.AccessLevel = ComplianceData.Password.PasswordUses.Service;
            var bumping = Start(m => m.Calibrate);
            var test = CommonDevice.Globals.CurrentGasTest;
            // One start for both steps: fresh air for O₂, zero gas for CO₂, span for both.
            var start = test.CalControl2Starts.Single();
            // The values are bit masks. 1 is the first sensor, 2 the second and 3 (binary 11)
            // both.
            Assert.Equal((1, 2, 3), (start.FreshAirChannels, start.ZeroChannels, start.SpanChannels));
            Assert.Equal(AppResources.PromptFreshAir, bumping.Model.Prompt);
            // After fresh air is done the zero step comes up with its skip option. After skipping,
            // the button reads Span1Done, and the next BumpDone ends the steps.
            bumping.Model.BumpDone.Execute(null);
            Assert.True(bumping.Model.ShowSkipZero);
            bumping.Model.SkipZero.Execute(null);
            Assert.Equal(AppResources.Span1Done, bumping.Model.ButtonLabel);
            bumping.Model.BumpDone.Execute(null);
            var result = Shows<CalAndBump.CalResult>();
            var model = Assert.IsType<ComplianceLib.ViewModels.CalAndBump.CalResult2>(result.Model);
            // Next is enabled only once the result model is ready, so the test waits for
            // CanExecute before pressing it.
            Assert.True(FormsHost.RunUntil(() => model.Next.CanExecute(null)));
            TapUntilFinished(result, () => model.Next.Execute(null));
        }

        /// <summary>The details of the event-log rows under an event name.</summary>
        static List<string> Events(string evt)
        {
            // Blocks on the query's Result and returns the Detail of each row logged under that
            // event name.
            return Database.Instance.DB.Table<EventLog>().Where(e => e.Event == evt).ToListAsync().Result.Select(e => e.Detail).ToList();
        }

        [Fact]
        public void Bump_test_runs_from_the_gas_test_screen_to_its_logged_results_and_back_home_with_health_and_ping_sent()
        {
            var bumping = Start(m => m.Bump);
            // 0x03 sets both sensor bits, so the bump spans both sensors at once.
            Assert.Equal(0x03, CommonDevice.Globals.CurrentGasTest.CalControl2Starts.Single().SpanChannels);

            TapUntilFinished(bumping, () => bumping.Model.BumpDone.Execute(null));
            var result = Shows<CalAndBump.BumpResult>();
            // The results fill in after the screen shows, so the test waits for both rows before
            // comparing labels.
            Assert.True(FormsHost.RunUntil(() => result.Model.Results?.Count == 2));
            Assert.Equal(new[] { "O₂ " + AppResources.Pass, "CO₂ " + AppResources.Pass }, result.Model.Results.Select(r => r.Label + " " + r.ResultText));
            Assert.True(FormsHost.RunUntil(() => Events(AppResources.BumpTest).Count == 2));

            // Back from bumping another bottle returns to the results.
            Assert.True(FormsHost.RunUntil(() => result.Model.ShowBumpMore));
            // BumpMore is offered only once the results are in, hence the wait at 227.
            result.Model.BumpOther.Execute(null);
            Shows<CalAndBump.SelectGasBottle>().Model.Back.Execute(null);
            Shows<CalAndBump.BumpResult>();

            // The gas test screen follows and reports the detector's health and compliance.
            Shows<CalAndBump.GasTest>(15);
            // Exactly one health report is expected, carrying the detector's serial number.
            Assert.Equal("50200042", _server.Health.Single().SerialNumber);
            // Polled with SpinWait rather than the main loop, for the compliance unit the server
            // records.
            Assert.True(SpinWait.SpinUntil(() => _server.Units.Any(u => u.SerialNumber == "50200042"), 5000));
        }

        [Fact]
        public void Two_step_calibration_writes_the_new_points_to_the_detector_and_makes_the_certificate()
        {
            CalibrateToResult();
            Assert.Equal(2, Shows<CalAndBump.ZeroResults>().Model.Results.Count);
            var span = Shows<CalAndBump.SpanResults>(5).Model.Results;
            Assert.Equal(new[] { "18.0 %Vol", "4000 ppm" }, span.Select(r => r.Value));

            var inspection = Shows<CalAndBump.Inspection>(5).Model;
            // Next stays disabled until the four checks are ticked and a name is entered.
            Assert.False(inspection.Next.CanExecute(null));
            inspection.VisibleAlarmCheck = inspection.AudioAlarmCheck = inspection.VibrationAlarmCheck = inspection.VisualInspection = true;
            inspection.Name = "Alex Sample";
            Tap(() => inspection.TapForNFC.Execute(null));
            Shows<CalAndBump.CalSummary>();
            Assert.True(FormsHost.RunUntil(() => Events(AppResources.Calibration).Count == 1));
            // The log detail lists each sensor with its steps. O₂ has fresh air and span, and CO₂
            // has zero and span, matching the channel masks checked in CalibrateToResult.
            Assert.Equal(AppResources.Successful + " O₂:" + AppResources.FreshAir + "," + AppResources.Span1 + "; CO₂:" + AppResources.ZeroAir + "," + AppResources.Span1,
                Events(AppResources.Calibration).Single());

            var done = Shows<CalAndBump.CalDone>(5);
            done.Model.ViewCertificate.Execute(null);
            var certificate = Shows<Certificates.ShowCertificate>();
            // PdfStream is a FileStream here, so its Name gives the certificate's path on disk.
            string file = ((FileStream)certificate.Model.PdfStream).Name;
            // The file name is the serial, 50200042, followed by a yyyy-MM-dd-HHmmss stamp.
            Assert.Matches(@"/50200042\d{4}-\d\d-\d\d-\d{6}\.pdf$", file);

            // The certificate list has it: ticked it is shared, tapped it is shown.
            var list = (Certificates.CalCertificates)PageFactory.Instance.GetView<Certificates.CalCertificates>();
            _container.LoadContent(list);
            // Exactly one certificate, because this run's folder and database hold only the one
            // just made.
            Assert.True(FormsHost.RunUntil(() => list.Model.Certificates?.Count == 1, 10));
            list.Model.Certificates[0].Selected = true;
            list.Model.SendCertificates.Execute(null);
            // Sharing the ticked certificate sends the same file the certificate view opened.
            Assert.Equal(file, ((Xamarin.Essentials.ShareMultipleFilesRequest)Xamarin.Essentials.Share.LastRequest).Files.Single().FullPath);
            list.Model.SelectedCertificate = list.Model.Certificates[0];
            // Selecting a row opens ShowCertificate with a file stream.
            Assert.True(FormsHost.RunUntil(() => _container.View is Certificates.ShowCertificate shown && shown.Model.PdfStream is FileStream));

            // The detector now holds the span point of each sensor and uses the user calibration.
            var o2 = new CalibrationData { SensorNumber = 0, CalibrationType = 1 };
            var active = new ActiveCalibration();
            string error = null;
            // error is set by the first response, to "" or a failure text. The wait below only
            // needs it to be non-null.
            _st25.TranscieveMessageResponse += (response, e) => error = e;
            _st25.Transcieve(new List<ICommsMessage> { o2, active }, false);
            _tag.Enter(Adapter);
            Assert.True(SpinWait.SpinUntil(() => error != null, 10000));
            // The second calibration point holds 1800, and the low two bits of NumberCalPoints
            // give 2 points.
            Assert.Equal((1800, 2), (o2.Value[1], o2.NumberCalPoints & 3));
            Assert.True(active.UserCal);
        }

        [Fact]
        public void Aborted_bump_drops_its_results_and_goes_home()
        {
            var bumping = Start(m => m.Bump);
            bumping.Model.Exit.Execute(null);
            // The confirmation is the top popup, so Last is the AlertPopup to answer.
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.LastOrDefault() is UIBits.Controls.AlertPopup));
            var ask = (UIBits.Controls.AlertPopup)PopupNavigation.Instance.PopupStack.Last();
            Assert.Equal(AppResources.AbortBumpConfirm, ask.Message);
            // SendClicked raises the Yes button's Clicked as a tap would.
            ask.FindByName<Button>("btnYes").SendClicked();

            Assert.True(FormsHost.RunUntil(() => _container.View == null));
            // Aborting leaves no CalControl2 start behind, drops the Service access level and logs
            // no bump rows.
            Assert.Empty(CommonDevice.Globals.CurrentGasTest.CalControl2Starts);
            Assert.Equal(ComplianceData.Password.PasswordUses.None, ComplianceData.Globals.AccessLevel);
            Assert.Empty(Events(AppResources.BumpTest));
        }

        [Fact]
        public void Calibration_with_a_failed_sensor_logs_the_failure_and_returns_to_the_gas_test()
        {
            // 0x02 sets bit 1. The expected log text ties that bit to the CO₂ sensor's zero step.
            _tag.Detector.FailedSensors = 0x02;
            CalibrateToResult();
            Shows<CalAndBump.CalFailed>();
            Assert.True(FormsHost.RunUntil(() => Events(AppResources.Calibration).Count == 1));
            Assert.Equal(AppResources.Failed + " " + AppResources.ZeroAir + ": CO₂", Events(AppResources.Calibration).Single());
            // After a failure the app returns to the gas test screen within 15 s.
            Shows<CalAndBump.GasTest>(15);
        }
    }
}
