using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Hardware.Usb;
using Android.Nfc;
using CommonComms;
using CommonDevice;
using Compliance.Data;
using Compliance.Droid;
using Compliance.ViewModels;
using ComplianceCloud;
using ComplianceInterfaces;
using ComplianceLib.Popups;
using ComplianceLib.Reporter;
using ComplianceLib.ViewModels.CalAndBump;
using GasDetector;
using Hoho.Android.UsbSerial.Driver;
using Hoho.Android.UsbSerial.Extensions;
using NFCComms;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Advanced;
using PdfSharpCore.Pdf.IO;
using Rg.Plugins.Popup.Services;
using USBComms;
using USBComms.Comms;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    /// <summary>
    /// The screen bases and the ComplianceLib helpers: an NFC exchange from a screen through
    /// NFCPopup to the detector stand-in (on the phone and in the Enforcer dock), the certificate
    /// PDF, and the cloud request popup with the server stand-in.
    /// </summary>
    public class ScreenBaseTests
    {
        /// <summary>
        /// A fresh directory name for each run, so data the app writes under XDG_DATA_HOME does not
        /// mix with earlier runs. The constructor sets it for every test in the class.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceScreenTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The adapter comes from the application context's NFC service. All tests share it, so a
        /// tag left in the field would reach the next test, which is why Tap and the tag-waiting
        /// test call Leave in finally.
        /// </summary>
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;
        /// <summary>
        /// Shared by PlugDock and Unplug: the dock's USB device is attached to and detached from
        /// this same manager.
        /// </summary>
        static readonly UsbManager Usb = (UsbManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.UsbService);

        /// <summary>A bad radio link: the last byte of each mailbox read comes back turned.</summary>
        class NoisyTag : ITagDevice
        {
            /// <summary>
            /// Every member except Transceive passes straight through to this tag.
            /// </summary>
            readonly ITagDevice _tag;
            public NoisyTag(ITagDevice tag) { _tag = tag; }
            public void Connect(string tech) => _tag.Connect(tech);
            public NdefMessage ReadNdef() => _tag.ReadNdef();
            public void WriteNdef(NdefMessage message) => _tag.WriteNdef(message);

            public byte[] Transceive(string tech, byte[] data)
            {
                var reply = _tag.Transceive(tech, data);
                // Only replies to commands whose second byte is 0xAC are changed. XOR with 0xFF
                // inverts every bit of the reply's last byte, editing the returned array in place,
                // so the receiver's checksum check fails.
                if (data[1] == 0xAC)
                    reply[reply.Length - 1] ^= 0xFF;
                return reply;
            }
        }

        /// <summary>The screen dimming belongs to the activity, which these tests do not start.</summary>
        class Brightness : IBrightnessService
        {
            public void SetBrightness(float brightness) { }
            public void ResetBrightness() { }
            public void SetOnBattery(bool onbattery) { }
        }

        /// <summary>A screen that reads a Snapshot0 and, as the app's screens do, shows why a read failed.</summary>
        class Screen : BaseViewWithBackAndNFC
        {
            public readonly Snapshot0 Snapshot = new Snapshot0();
            public bool Closed;
            public ICommsMessage Failed;

            /// <summary>
            /// The popup exchanges exactly these messages, so one read fills Snapshot or reports it
            /// as the failed message.
            /// </summary>
            public override List<ICommsMessage> PrepareNFCMessages() => new List<ICommsMessage> { Snapshot };

            /// <summary>
            /// Called once the popup has closed. failMessage is null on success; otherwise it is
            /// the message that failed, and the fail popup shows its reason.
            /// </summary>
            public override void NFCClosed(ICommsMessage failMessage)
            {
                // Tap waits on this flag, so it must be set before the fail popup is shown.
                Closed = true;
                Failed = failMessage;
                if (failMessage != null)
                    NFCFailPopup.Show(failMessage);
            }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so the data path is set and Forms is
        /// initialised before every test. The variable is set before Init so that Init sees it.
        /// </summary>
        public ScreenBaseTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            FormsHost.Init();
        }

        /// <summary>The phone's NFC link as MainActivity sets it up: ST25 is the IST25Communicator and gets each tag the adapter finds.</summary>
        static ST25 Reader()
        {
            // Reader mode is limited to NfcV tags and skips the NDEF check. Each tag found goes
            // through NFCCallback to this communicator, which is also the one screens resolve
            // through DependencyService.
            var st25 = new ST25(Adapter);
            DependencyService.RegisterSingleton<IST25Communicator>(st25);
            Adapter.EnableReaderMode(null, new NFCCallback(st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);
            return st25;
        }

        /// <summary>
        /// The detector's contents come from the pdmpro.json file copied into the test output's
        /// data folder.
        /// </summary>
        static DetectorTag Pdm() => new DetectorTag(Detector.Load(Path.Combine(AppContext.BaseDirectory, "data", "pdmpro.json")));

        /// <summary>
        /// Taps for NFC on a screen, brings the tag made from the detector (once bringIn holds) and
        /// runs the app until the popup has reported back.
        /// </summary>
        static Screen Tap(Func<DetectorTag, Tag> tag, Func<bool> bringIn = null)
        {
            // The order matters: the communicator must be registered before the screen's command
            // opens the popup, and the tag is brought only after the popup is on top of the stack.
            var st25 = Reader();
            var detector = Pdm();
            var screen = new Screen();
            try
            {
                screen.TapForNFC.Execute(null);
                Assert.IsType<NFCPopup>(PopupNavigation.Instance.PopupStack.Last());
                // Dock tests pass a condition, such as the coil having switched, that must hold
                // before the detector enters; a plain tap brings it in at once.
                if (bringIn != null)
                    Assert.True(FormsHost.RunUntil(bringIn, 10));
                detector.InField = true;
                // The tag factory lets a test wrap the detector, for example in NoisyTag, before
                // the adapter sees it.
                Adapter.TagEntered(tag(detector));
                Assert.True(FormsHost.RunUntil(() => screen.Closed, 15));
            }
            finally
            {
                // Runs even when an assertion fails, stopping the scan and taking the tag out of
                // the shared adapter's field.
                st25.StopScan();
                detector.Leave(Adapter);
            }
            return screen;
        }

        [Fact]
        public void NFC_exchange_through_the_popup_reads_the_detector_and_reports_no_failure()
        {
            // The detector's own tag is used unchanged, so the snapshot's serial number below is
            // the value the detector holds.
            var screen = Tap(d => d.Tag);

            Assert.Null(screen.Failed);
            Assert.Equal("50200042", screen.Snapshot.SerialNumber.Setting);
            Assert.DoesNotContain(PopupNavigation.Instance.PopupStack, p => p is NFCPopup);
        }

        [Fact]
        public async Task NFC_exchange_in_the_Enforcer_dock_switches_to_the_device_coil_and_retries_until_the_detector_is_in()
        {
            var dock = await PlugDock();
            // Saved before switching the station to mode 2, which puts NFC through the dock, and
            // restored in finally.
            int mode = ComplianceData.Globals.DeviceType;
            SetMode(2);
            var coils = new List<NFCCoilOptions>();
            // Kept in a local so the same delegate can be removed in finally and no handler stays
            // on the PingEnforcer singleton.
            PingEnforcer.HandleCoilStatus seen = c => coils.Add(c);
            PingEnforcer.Instance.CoilStatus += seen;
            try
            {
                // The detector enters only after the dock has reported the tag coil. By then the
                // popup's first wait has ended without a tag, which gives the coil sequence
                // checked below.
                var screen = Tap(d => d.Tag, () => coils.Contains(NFCCoilOptions.Tag));

                Assert.Null(screen.Failed);
                Assert.Equal("50200042", screen.Snapshot.SerialNumber.Setting);
                // Not in by the end of the first wait: the tag coil and back to the device coil; the tag coil again on closing.
                Assert.True(SpinWait.SpinUntil(() => coils.Count == 4, 3000));
                Assert.Equal(new[] { NFCCoilOptions.Device, NFCCoilOptions.Tag, NFCCoilOptions.Device, NFCCoilOptions.Tag }, coils);
            }
            finally
            {
                PingEnforcer.Instance.CoilStatus -= seen;
                SetMode(mode);
                Unplug(dock);
            }
        }

        [Fact]
        public async Task Remove_device_alert_closes_when_the_lid_opens_and_frees_the_NFC_lock()
        {
            var dock = await PlugDock();
            // LockAbort starts true; the test expects the alert to clear it when it closes.
            var st25 = new ST25(Adapter) { LockAbort = true };
            DependencyService.RegisterSingleton<IST25Communicator>(st25);
            try
            {
                // The third argument asks for the alert that waits on the dock; opening the lid,
                // not a button press, should close it.
                EnforcerAlert.Show("Gas not matching", Language.ResX.AppResources.RemoveDevice, true);
                var alert = Assert.IsType<EnforcerAlert>(PopupNavigation.Instance.PopupStack.Last());
                dock.LidShut = false;

                Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.Contains(alert)));
                Assert.False(st25.LockAbort);
            }
            finally
            {
                Unplug(dock);
            }
        }

        [Fact]
        public void Waiting_for_a_tag_goes_on_past_the_first_wait_until_the_tag_arrives()
        {
            Reader();
            var detector = Pdm();
            // The helper is used directly, with no popup or screen, so only its waiting logic is
            // tested.
            var helper = new NFCUI.Helper();
            bool? arrived = null;
            helper.TagArrived += a => arrived = a;
            try
            {
                // The tag enters 2.5 s after waiting starts; the test expects TagArrived to report
                // true rather than time out.
                helper.WaitForTag(6000);
                Thread.Sleep(2500);
                detector.Enter(Adapter);

                Assert.True(SpinWait.SpinUntil(() => arrived != null, 5000));
                Assert.True(arrived);
            }
            finally
            {
                detector.Leave(Adapter);
            }
        }

        [Fact]
        public void Busy_popup_runs_its_job_in_the_background_with_progress_then_closes()
        {
            object finished = null;
            // The job reports progress of 0.5 and returns true. The completion callback then
            // receives the "job" data object, which the assertion below compares.
            Busy.ShowBusy("Working", "Please wait", (data, progress) => { progress.Report(0.5); return true; }, data => finished = data, data => { }, "job");
            var busy = Assert.IsType<Busy>(PopupNavigation.Instance.PopupStack.Last());

            Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.Contains(busy)));
            Assert.Equal("job", finished);
            // Progress is read after the popup has closed, so the popup keeps the last reported
            // value.
            Assert.Equal(0.5, busy.Progress);
        }

        [Fact]
        public async Task NFC_exchange_with_a_bad_reply_closes_the_popup_and_the_fail_popup_gives_the_reason()
        {
            // Same tag ID and NfcV tech, but every exchange goes through NoisyTag, which corrupts
            // the replies tested below.
            var screen = Tap(d => new Tag(d.Tag.GetId(), new[] { "android.nfc.tech.NfcV" }, new NoisyTag(d)));

            Assert.Same(screen.Snapshot, screen.Failed);
            var fail = Assert.IsType<NFCFailPopup>(PopupNavigation.Instance.PopupStack.Last());
            Assert.Equal("Checksum fail on response", fail.Message);
            // Removed here so the fail popup does not stay on the shared popup stack for later
            // tests.
            await PopupNavigation.Instance.RemovePageAsync(fail, false);
        }

        [Fact]
        public async Task Certificate_PDF_has_a_full_row_per_sensor_with_the_bottle_gas_and_one_deviation_rule()
        {
            var device = new PDMPRO.Device { SerialNumber = "502123" };
            device.CreateDefaultSettings();
            var snapshot = device.GetDeviceMessage<SensorSnapshot>();
            // Slot 1's optional sensor with ID 43 becomes Sensor1, giving the CO₂ sensor whose raw
            // values are scaled as the comment below describes.
            snapshot.Sensor1.ResetSensor(device, snapshot.Sensor1.SensorDefinition, device.SensorSlots[1].OptionalSensors.Single(f => f.ID == 43));
            device.Messages.Add(new Snapshot0 { SerialNumber = new SerialNumber { Setting = "502123" } });
            // The certificate creator reads the device through this global; it is set back to null
            // at the end of the test.
            await CommonDevice.Globals.SetCurrentDevice(device);
            // The bottle's 4000 ppm concentration fills the span gas cell; span 2 has no bottle,
            // so its gas cell shows "--".
            var bottle = new GasBottle { LotNumber = "L77", Precision = 2 };
            bottle.AddGas(new BottleGas { GasName = "CO₂", Concentration = 4000 });
            var co2 = new CalResultSensor { Sensor = 1, Label = "CO₂" };
            // Zero: 30 ppm before, 0 after; span 1 from the 4000 ppm bottle: 4800 read, adjusted to 5000;
            // span 2 (no bottle known): 9600 read, adjusted to 10000.
            co2.CalResultPoints.Add(new CalResultPoint { CalStep = CalSteps.Zero, PreCalValue = 3, Value = 0 });
            co2.CalResultPoints.Add(new CalResultPoint { CalStep = CalSteps.Span1, PreCalValue = 480, Value = 500, Bottle = bottle });
            co2.CalResultPoints.Add(new CalResultPoint { CalStep = CalSteps.Span2, PreCalValue = 960, Value = 1000 });
            var result = new CalResultInfo { CarriedOutBy = "Alex Sample" };
            result.Sensors.Add(co2);

            string path = new CalCertificateCreator(result).CreateCertificate();

            // The file name is the serial number followed by a date and a six-digit time. The
            // folder segment before it must hold at least one character.
            Assert.Matches(@"Dortetia/CalCertificates/.+/502123\d{4}-\d\d-\d\d-\d{6}\.pdf$", path);
            var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            // Import mode opens the file read-only; the checks below read the page's content
            // stream and font directly.
            Assert.Equal(1, pdf.PageCount);
            var page = pdf.Pages[0];
            var text = Text(page);
            // Header and one row, 11 cells each; every cell drawn holds its text.
            Assert.Equal(22, Regex.Matches(Content(page), @" re\b").Count);
            // Both deviations print as 4.2, which fits (5000 − 4800) / 4800 ≈ 4.17 % and (10000 −
            // 9600) / 9600 ≈ 4.17 % rounded to one decimal. That is one rule for both spans.
            Assert.Contains("Sensor Span gas Zero before Zero adjusted Span reading Span adjusted Span deviation Span 2 gas Span 2 reading Span 2 adjusted Span 2 deviation "
                + "CO₂ 4000 ppm 30 ppm 0 ppm 4800 ppm 5000 ppm 4.2 -- 9600 ppm 10000 ppm 4.2 ", text);
            Assert.Contains("502123", text);
            // The closing line must be the last text drawn on the page.
            Assert.EndsWith("Carried out by Alex Sample", text);

            // The sample layout fills every cell of its rows.
            pdf = PdfReader.Open(new CalCertificateCreator(result).CreateCertificate(true), PdfDocumentOpenMode.Import);
            // The sample certificate fills every data cell with "--" and adds the alarm check
            // line.
            Assert.Contains("CO₂ -- -- -- -- -- -- -- -- -- -- Visible alarm check", Text(pdf.Pages[0]));
            await CommonDevice.Globals.SetCurrentDevice(null);
        }

        [Fact]
        public async Task Reader_registered_through_the_request_popup_sends_the_earliest_bottle_expiry_with_its_ping()
        {
            await Database.Instance.OpenDatabase();
            // Clears earlier bottles so only the two saved below decide the earliest expiry.
            await Database.Instance.DB.DeleteAllAsync<GasBottle>();
            foreach (var (gas, expiry) in new[] { ("CH₄", new DateTime(2028, 1, 31)), ("CO₂", new DateTime(2027, 3, 31)) })
            {
                var bottle = new GasBottle { Name = gas, ExpireDate = expiry };
                bottle.AddGas(new BottleGas { GasName = gas, Concentration = 50 });
                await bottle.Save();
            }
            // The CO₂ bottle's expiry is the earlier of the two. The result lands in a global some
            // time after this call, so the test polls it for up to 5 s.
            ComplianceLib.Helpers.GasBottles.SetEarliestExpiryDate();
            Assert.True(await Task.Run(() => SpinWait.SpinUntil(() => ComplianceCloud.Globals.GasExpiryDate == new DateTime(2027, 3, 31), 5000)));

            string url = ComplianceCloud.Globals.ComplianceURL;
            using (var server = new CloudServer.Server())
            {
                // Port 0 lets the system choose a free port; BaseUrl then points the app's cloud
                // URL at it.
                server.Start(0);
                ComplianceCloud.Globals.ComplianceURL = server.BaseUrl;
                var register = new ReaderRegisterData { Location = "Bay 1", ModeID = 2 };
                // Register data is hashed before sending; the popup below posts it to the register
                // endpoint.
                register.AddHash();
                CommunicatorResponse done = null;
                var popup = ComplianceLib.Popups.Communicator.Send<ReaderRegisterResponse>(ComplianceCloud.Globals.RegisterURL, register, "Registering", "Please wait");
                popup.Done += (sender, r) => done = r;
                popup.Show();
                Assert.True(FormsHost.RunUntil(() => done != null, 10));
                // The UID from registration identifies this reader in later pings, so it must be
                // set before PingServer starts.
                ComplianceCloud.Globals.DeviceUID = ((ReaderRegisterResponse)done.Data).UID;

                var pinger = new PingServer();
                pinger.Start();
                Assert.True(await Task.Run(() => SpinWait.SpinUntil(() => server.Readers.Single().LastPing != null, 20000)));
                pinger.Stop();
                // The ping carries the global expiry set above, so the server holds the earliest
                // of the two bottles' dates.
                Assert.Equal(new DateTime(2027, 3, 31), server.Readers.Single().GasExpireDate);
            }
            // Puts back the URL saved before the server was started.
            ComplianceCloud.Globals.ComplianceURL = url;
        }

        [Fact]
        public void Cancelling_the_request_popup_drops_the_request_under_way()
        {
            string url = ComplianceCloud.Globals.ComplianceURL;
            // A server that takes the connection and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // The listener's backlog accepts the connection, but nothing reads or answers, so the
            // request stays pending until it is aborted.
            silent.Start();
            ComplianceCloud.Globals.ComplianceURL = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            try
            {
                CommunicatorResponse done = null;
                bool canceled = false;
                var popup = ComplianceLib.Popups.Communicator.Send<ReaderRegisterResponse>(ComplianceCloud.Globals.RegisterURL, new ReaderRegisterData(), "Registering", "Please wait");
                popup.Done += (sender, r) => done = r;
                popup.Canceled += (sender, e) => canceled = true;
                // Set to a non-zero value so that a later reset to 0 shows the request was
                // aborted.
                ServicePointManager.DnsRefreshTimeout = 120000;
                popup.Show();
                // Pending turns true once the client's connection is queued, so the request is
                // under way before cancelling.
                Assert.True(SpinWait.SpinUntil(() => silent.Pending(), 5000));

                ((Button)((StackLayout)popup.Content).Children.Last()).SendClicked();
                Assert.True(FormsHost.RunUntil(() => done != null, 5));
                // Cancelling raises Canceled and also completes Done, with DidUserCancel set and
                // no response data.
                Assert.True(canceled && done.DidUserCancel);
                Assert.Null(done.Data);
                Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.Contains(popup)));

                // The request under way is aborted: it fails at once (a failed send resets the DNS refresh time).
                Assert.True(SpinWait.SpinUntil(() => ServicePointManager.DnsRefreshTimeout == 0, 5000));
            }
            finally
            {
                silent.Stop();
                ComplianceCloud.Globals.ComplianceURL = url;
            }
        }

        /// <summary>The station's mode as SetDeviceType stores it, without loading a station config (and its PIN and server settings).</summary>
        static void SetMode(int mode) => typeof(ComplianceData.Globals).GetProperty("DeviceType").SetValue(null, mode);

        /// <summary>Plugs in the dock, lid shut, as MainActivity finds it, and polls it as the app does.</summary>
        static async Task<EnforcerDock.Dock> PlugDock()
        {
            // The dock's Communicator keeps the first serial link it gets; EnforcerTests registers the one all dock tests share.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(EnforcerTests).TypeHandle);
            // usbManager is set on this shared link so its port can use the same manager the dock
            // is attached to.
            var serial = (SerialComms)DependencyService.Get<ISerialComms>();
            serial.usbManager = Usb;
            DependencyService.RegisterSingleton<IBrightnessService>(new Brightness());
            var dock = new EnforcerDock.Dock { LidShut = true };
            Usb.Attach(dock.Device);
            // Single requires the prober to find exactly one USB serial driver, the dock just
            // attached; its first port becomes the link's port.
            serial.SetPort((await new UsbSerialProber(UsbSerialProber.DefaultProbeTable).FindAllDriversAsync(Usb)).Single().Ports[0]);
            PingEnforcer.Instance.Start();
            // Returns only after a poll has reported the shut lid, so tests start with the dock's
            // state known.
            Assert.True(SpinWait.SpinUntil(() => PingEnforcer.Instance.SensorState.State?.Lid == true, 5000));
            return dock;
        }

        static void Unplug(EnforcerDock.Dock dock)
        {
            ((SerialComms)DependencyService.Get<ISerialComms>()).Port = null;
            Usb.Detach(dock.Device);
        }

        /// <summary>The page's content streams as text.</summary>
        static string Content(PdfPage page)
        {
            // Each content element is a reference to a stream object. UnfilteredValue gives its
            // decoded bytes, and Latin1 maps each byte to one char, so regexes can search for PDF
            // operators such as " re".
            return string.Concat(page.Contents.Elements.Select(e => Encoding.Latin1.GetString(((PdfDictionary)((PdfReference)e).Value).Stream.UnfilteredValue)));
        }

        /// <summary>The strings the page shows, in order and spaced, read back through its font's ToUnicode map.</summary>
        static string Text(PdfPage page)
        {
            // Only the font named /F0 is read, so all text must be drawn in that one font.
            var font = (PdfDictionary)((PdfReference)page.Resources.Elements.GetDictionary("/Font").Elements["/F0"]).Value;
            var cmap = Encoding.Latin1.GetString(((PdfDictionary)((PdfReference)font.Elements["/ToUnicode"]).Value).Stream.UnfilteredValue);
            // Only CMap ranges whose start and end are the same glyph are read, each mapping one
            // four-digit glyph code to one character. For example, <0041><0041><0043> maps glyph
            // 0041 to 'C'.
            var glyphs = Regex.Matches(cmap, @"<(\w{4})><\1><(\w{4})>").ToDictionary(m => m.Groups[1].Value, m => (char)Convert.ToInt32(m.Groups[2].Value, 16));
            // Splits a hex string into four-digit glyph codes and maps each one. A code missing
            // from the map throws KeyNotFoundException.
            string Decode(string hex) => new string(Regex.Matches(hex, @"\w{4}").Select(g => glyphs[g.Value]).ToArray());
            // The pattern allows whitespace inside the hex operand; each Tj string decodes to one
            // cell's text, and the cells are joined with single spaces in drawing order.
            return string.Join(" ", Regex.Matches(Content(page), @"<([\w\s]+)> Tj").Select(tj => Decode(tj.Groups[1].Value)));
        }
    }
}
