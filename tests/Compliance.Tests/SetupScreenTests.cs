/*
 * Drives the set-up and data-log screens end to end, one xUnit fact per flow, with a fresh
 * instance for each fact. The constructor points the app's data folder at a temporary directory,
 * supplies the colour and style resources the screens look up, opens the database and wires an
 * ST25 reader into the NFC adapter's reader mode. Screens are loaded into Host, which closes the
 * previous screen before opening the next. Tap runs a command and presents a DetectorTag while the
 * NFC popup waits for it, and FormsHost.RunUntil runs the app until its condition holds or its
 * time runs out. Dispose stops scanning, closes the shown screen, empties the popup stack and
 * clears the config so one fact's state does not carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Android.Nfc;
using CommonComms;
using CommonDevice;
using Compliance.Data;
using Compliance.Droid;
using Compliance.Interfaces;
using ComplianceInterfaces;
using ComplianceLib.Views.Common;
using ComplianceLib.Views.ComplianceViews;
using ComplianceLib.Views.DataLogs;
using GasDetector;
using Language.ResX;
using NFCComms;
using Rg.Plugins.Popup.Services;
using UIBits.Controls;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    /// <summary>
    /// The set-up screens as the user drives them: a host that shows one screen at a time, the
    /// detector stand-in tapped through NFCPopup and ST25, and the database in a temporary folder.
    /// </summary>
    public class SetupScreenTests : IDisposable
    {
        /// <summary>
        /// Static, so it is built once per run and every fact in the class shares the same folder;
        /// the constructor hands it to the app through XDG_DATA_HOME.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceSetupTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Fetched once from the Android NFC system service; this one adapter is given to ST25, to
        /// reader mode and to each DetectorTag's Enter and Leave.
        /// </summary>
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;

        /// <summary>MainPage's part: one screen at a time, closed before the next one opens.</summary>
        class Host : IPageContainer
        {
            /// <summary>
            /// The screen most recently loaded; tests read it to see where the app has navigated,
            /// and Dispose closes it.
            /// </summary>
            public ContentView Content;
            /// <summary>
            /// Declared to satisfy IPageContainer; nothing in this class raises it.
            /// </summary>
            public event HandlePopupStateChange PopupStateChange;

            /// <summary>
            /// Loads with no page data.
            /// </summary>
            public void LoadContent(ContentView view) => LoadContent(view, null);

            /// <summary>
            /// The old screen's Close runs before the new one's Open, so only one IPage is open at
            /// a time; a view that is not an IPage fails the cast on Open.
            /// </summary>
            public void LoadContent(ContentView view, object page_data, bool no_stack = false)
            {
                (Content as IPage)?.Close();
                Content = view;
                ((IPage)view).Open(this, page_data);
            }

            /// <summary>
            /// The popup members do nothing, so content a screen asks to pop up is not shown in
            /// this host.
            /// </summary>
            public void PopupContent(ContentView view) { }
            public void PopupContent(ContentView view, object page_data) { }
            public void SetPopupContent(ContentView view, object page_data) { }
            public void PopdownContent() { }
        }

        /// <summary>
        /// One reader per fact, built on the shared adapter and registered below as
        /// IST25Communicator, so the screens' NFC reads and writes go through it.
        /// </summary>
        readonly ST25 _st25 = new ST25(Adapter);
        readonly Host _host = new Host();

        public SetupScreenTests()
        {
            // Set before the database is opened, so the data the app stores, database included,
            // ends up under AppData.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            FormsHost.Init();
            // Invariant culture keeps formatted dates and numbers such as "04 Mar 2024" and
            // "07/2031" the same on every machine the asserts run on.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The app's resource dictionary (App.xaml) holds these; the screens read them from code.
            Application.Current = new Application();
            // Only the presence of these keys matters to the screens, so all four colours are set
            // to the same gray.
            foreach (var key in new[] { "WGGreen", "WGRed", "WGBlack", "WGGrey" })
                Application.Current.Resources[key] = Color.Gray;
            Application.Current.Resources["whiteLabel"] = new Style(typeof(Label));
            // Each call is waited on, so the database is open and the device type set before any
            // screen is built.
            Database.Instance.OpenDatabase().Wait();
            ComplianceData.Globals.SetDeviceType(0).Wait();
            DependencyService.RegisterSingleton<IST25Communicator>(_st25);
            // Reader mode for NfcV tags with the NDEF check skipped; NFCCallback passes every
            // discovered tag to _st25.
            Adapter.EnableReaderMode(null, new NFCCallback(_st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);
        }

        public void Dispose()
        {
            // Scanning stops first, then the shown screen closes, then any popups it left are
            // removed.
            _st25.StopScan();
            (_host.Content as IPage)?.Close();
            // The stack is copied with ToList because removing pages while enumerating the live
            // stack would change it underneath the loop.
            foreach (var popup in PopupNavigation.Instance.PopupStack.ToList())
                PopupNavigation.Instance.RemovePageAsync(popup, false).Wait();
            // Clearing the config makes the next fact's screens load it again instead of seeing
            // this fact's values.
            ComplianceData.Globals.Config = null;
        }

        /// <summary>A detector of the stand-in's data file, changed as given.</summary>
        internal static Detector Load(string name, Action<JsonNode> change = null)
        {
            // Reads data/<name>.json next to the test binaries; comments in the file are skipped
            // rather than rejected by the parser.
            var root = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name + ".json")), null,
                new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip });
            // The change edits the parsed tree before it is written, e.g. the bottle fact puts the
            // packed bottle under "ndef".
            change?.Invoke(root);
            // Detector.Load takes a path, so the edited JSON goes to a temporary file whose GUID
            // keeps calls from clashing, and the file is deleted once the detector is loaded.
            string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, root.ToJsonString());
            var detector = Detector.Load(path);
            File.Delete(path);
            return detector;
        }

        /// <summary>
        /// True when any open AlertPopup's message equals the text exactly; it does not wait, so
        /// callers poll it through RunUntil.
        /// </summary>
        static bool Alert(string message) => PopupNavigation.Instance.PopupStack.OfType<AlertPopup>().Any(a => a.Message == message);

        /// <summary>Runs a tap command, holds the tag to the phone once the NFC popup is up and takes it away when the popup closes.</summary>
        void Tap(Command tapCommand, DetectorTag tag)
        {
            // The command runs first; the tag is only held to the phone once the NFC popup is up
            // and ST25 is scanning, so the read cannot begin before the screen expects it.
            tapCommand.Execute(null);
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.OfType<ComplianceLib.Popups.NFCPopup>().Any() && _st25.Scanning));
            tag.Enter(Adapter);
            // Allows up to 30 for the read, and any write that follows, to finish; the tag is only
            // taken away after the popup closes.
            Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.OfType<ComplianceLib.Popups.NFCPopup>().Any(), 30));
            tag.Leave(Adapter);
        }

        /// <summary>Single device setup: a tap reads the detector and opens its settings pages.</summary>
        DeviceSettingView ReadDetector(DetectorTag tag)
        {
            // The single device setup screen is loaded into the host, closing whatever was shown.
            _host.LoadContent(PageFactory.Instance.GetView<SingleDeviceSetup>());
            Tap(((SingleDeviceSetup)_host.Content).Model.TapForNFC, tag);
            // Waiting for the BLE indicator switch as well as the view type makes sure the
            // settings controls have been built before the caller looks for them.
            Assert.True(FormsHost.RunUntil(() => _host.Content is DeviceSettingView && Switch(_host.Content, AppResources.BLEIndicator) != null));
            return (DeviceSettingView)_host.Content;
        }

        /// <summary>
        /// Depth-first walk over logical children; an SfExpander's Content is walked explicitly
        /// too, so switches inside expanders are found. An element can appear more than once, which
        /// FirstOrDefault tolerates.
        /// </summary>
        static IEnumerable<Element> Tree(Element e) => new[] { e }.Concat(e.LogicalChildren.SelectMany(Tree))
            .Concat(e is Syncfusion.XForms.Expander.SfExpander x && x.Content != null ? Tree(x.Content) : Enumerable.Empty<Element>());

        /// <summary>
        /// Matches on the exact displayed text; null when no switch has it.
        /// </summary>
        static SwitchWithHelp Switch(Element page, string text) => Tree(page).OfType<SwitchWithHelp>().FirstOrDefault(s => s.Text == text);

        [Fact]
        public void Setting_changed_on_its_page_is_written_to_the_detector_and_read_back_on_the_next_read()
        {
            // The tag holds the pdmpro data file unchanged.
            var tag = new DetectorTag(Load("pdmpro"));
            var settings = ReadDetector(tag);
            var bleIndicator = Switch(settings, AppResources.BLEIndicator);
            // The starting state is remembered so the fact works whichever way the data file sets
            // the indicator.
            bool was = bleIndicator.isToggled;

            bleIndicator.isToggled = !was;
            // Save is only enabled once the model has noticed the toggle, so the fact waits for it
            // before saving.
            Assert.True(FormsHost.RunUntil(() => settings.Model.SaveEnabled));
            settings.Model.Save.Execute(null);
            // Save moves straight to the change summary with no wait, and the summary must list at
            // least one new value.
            var summary = Assert.IsType<ChangeSummary>(_host.Content);
            Assert.NotEmpty(summary.Model.NewValues);
            // The second tap writes the summary's values to the same tag.
            Tap(summary.Model.Save, tag);
            Assert.True(FormsHost.RunUntil(() => Alert(AppResources.SettingsUpdated)));

            // Once the alert closes the app goes back to single device setup; the next read shows the change.
            Assert.True(FormsHost.RunUntil(() => _host.Content is SingleDeviceSetup, 10));
            // A fresh read of the tag replaces the current device with what was written.
            Tap(((SingleDeviceSetup)_host.Content).Model.TapForNFC, tag);
            Assert.True(FormsHost.RunUntil(() => _host.Content is DeviceSettingView && Switch(_host.Content, AppResources.BLEIndicator) != null));
            // The detector's Indicators message now carries the flipped value, so the change made
            // it onto the tag and back.
            Assert.Equal(!was, CommonDevice.Globals.CurrentDevice.GetDeviceMessage<Indicators>().comms_indicator);
        }

        [Fact]
        public void Settings_file_is_saved_listed_and_opened_with_its_change()
        {
            // Clearing the file index leaves exactly one file listed after the first save, which
            // the count check below relies on.
            Database.Instance.DB.ExecuteAsync("delete from \"FileIndex\"").Wait();
            // The same SettingFiles view is loaded each time AddFile runs and again for listing.
            var files = (SettingFiles)PageFactory.Instance.GetView<SettingFiles>();
            DeviceSettingView AddFile()
            {
                _host.LoadContent(files);
                // The screen clears its device picker just after opening.
                FormsHost.RunUntil(() => false, 0.2);
                // The first PDMPRO option in the list is chosen.
                files.Model.SelectedDevice = files.Model.DeviceOptions.First(d => d is PDMPRO.Device);
                files.Model.AddFile.Execute(null);
                Assert.True(FormsHost.RunUntil(() => _host.Content is DeviceSettingView && Switch(_host.Content, AppResources.BLEIndicator) != null));
                return (DeviceSettingView)_host.Content;
            }
            var settings = AddFile();
            // The file name and description are set on the current device's FileFunction message
            // directly rather than through the screen.
            var function = CommonDevice.Globals.CurrentDevice.GetDeviceMessage<FileFunction>();
            function.FileName = "site1";
            function.Description = "Plant room";
            var bleIndicator = Switch(settings, AppResources.BLEIndicator);
            bool was = bleIndicator.isToggled;
            bleIndicator.isToggled = !was;
            Assert.True(FormsHost.RunUntil(() => settings.Model.SaveEnabled));

            // Saving a settings file confirms with SettingsFileSaved; no NFC tap is involved.
            settings.Model.Save.Execute(null);
            Assert.True(FormsHost.RunUntil(() => Alert(AppResources.SettingsFileSaved)));

            _host.LoadContent(files);
            // The same pause before choosing the device again.
            FormsHost.RunUntil(() => false, 0.2);
            files.Model.SelectedDevice = files.Model.DeviceOptions.First(d => d is PDMPRO.Device);
            // The file list fills after a device is chosen, so the fact waits for the one saved
            // file.
            Assert.True(FormsHost.RunUntil(() => files.Model.FileOptions.Count == 1));
            // The file is stored as site1.xml in a folder per device type under Configs.
            Assert.EndsWith(Path.Combine("Dortetia", "Configs", "PDMplusPRO", "site1.xml"), files.Model.FileOptions[0].FullPath);
            files.Model.SelectedFile = files.Model.FileOptions[0];
            files.Model.OpenFile.Execute(null);
            Assert.True(FormsHost.RunUntil(() => _host.Content is DeviceSettingView && Switch(_host.Content, AppResources.BLEIndicator) != null));
            // Opening the saved file brings back the flipped switch and the description set
            // earlier.
            Assert.Equal(!was, Switch(_host.Content, AppResources.BLEIndicator).isToggled);
            Assert.Equal("Plant room", CommonDevice.Globals.CurrentDevice.GetDeviceMessage<FileFunction>().Description);

            // A new file saved under the same name for compliance, while another file holds the
            // flag, overwrites site1 once both prompts are confirmed.
            int type = CommonDevice.Globals.CurrentDevice.DeviceType;
            // A second file holding the compliance flag is written straight to the index, so the
            // next save meets it.
            new FileIndex { DeviceType = type, Name = "site2", UseForCompliance = true }.Save().Wait();
            // A new file, not the one opened, is started for the same device type.
            settings = AddFile();
            function = CommonDevice.Globals.CurrentDevice.GetDeviceMessage<FileFunction>();
            function.FileName = "site1";
            function.UseForCompliance = true;
            settings.Model.Save.Execute(null);
            // The prompts are expected in this order: duplicate name for site1, then the
            // compliance flag already held by site2; each is answered Yes.
            foreach (var message in new[] { string.Format(AppResources.DuplicateFile, "site1"), string.Format(AppResources.AlreadyComplianceFile, "site2") })
            {
                AlertPopup prompt = null;
                // LastOrDefault takes the newest popup carrying that message.
                Assert.True(FormsHost.RunUntil(() => (prompt = PopupNavigation.Instance.PopupStack.OfType<AlertPopup>().LastOrDefault(a => a.Message == message)) != null));
                prompt.FindByName<Button>("btnYes").SendClicked();
            }
            List<FileIndex> saved = null;
            // The index is polled until site1 is the compliance file; each query runs on a pool
            // thread and is waited for.
            Assert.True(FormsHost.RunUntil(() => (saved = System.Threading.Tasks.Task.Run(() => FileIndex.GetFiles(type)).Result).Any(f => f.UseForCompliance && f.Name == "site1")));
            // Exactly one site1 entry means the save replaced the file rather than adding a second
            // one.
            Assert.Single(saved, f => f.Name == "site1");
            // site2 keeps its entry but loses the compliance flag.
            Assert.False(Assert.Single(saved, f => f.Name == "site2").UseForCompliance);
        }

        [Fact]
        public void Session_on_the_detector_is_listed_downloaded_and_exported_to_CSV()
        {
            // The SST4 Mini's one session: six readings a minute apart.
            var tag = new DetectorTag(Load("sst4"));
            // Earlier log files for this detector are deleted so the download below starts with
            // none saved.
            foreach (var old in DependencyService.Get<ISave>().ReadLogSessionFiles("SST4-02"))
                File.Delete(old);
            // This detector asks for its NFC PIN, which the station's settings hold.
            CommonComms.Globals.CurrentNFCPIN = 4321;

            // This screen starts a scan as soon as it opens, so no tap command is run; the fact
            // waits for the NFC popup itself.
            var extractor = (SessionExtractor)PageFactory.Instance.GetView<SessionExtractor>();
            _host.LoadContent(extractor);
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.OfType<ComplianceLib.Popups.NFCPopup>().Any() && _st25.Scanning));
            tag.Enter(Adapter);
            // The read is done when one session summary is listed and the popup has closed, within
            // 30.
            Assert.True(FormsHost.RunUntil(() => extractor.Model.Summaries.Count == 1 && !PopupNavigation.Instance.PopupStack.OfType<ComplianceLib.Popups.NFCPopup>().Any(), 30));
            tag.Leave(Adapter);
            // Only selected sessions are downloaded.
            extractor.Model.Summaries[0].Selected = true;
            Tap(extractor.Model.Download, tag);
            Assert.True(FormsHost.RunUntil(() => extractor.Model.Summaries[0].Downloaded && !extractor.Model.IsDownloading));

            var list = (SessionList)PageFactory.Instance.GetView<SessionList>();
            _host.LoadContent(list, null);
            // The session list is filled from downloaded logs; the fact waits up to 10 for this
            // detector's serial number.
            Assert.True(FormsHost.RunUntil(() => list.Model.Sessions.Any(s => s.SerialNumber == "50800042"), 10));
            // Choosing a session moves the host to the detector's session screen.
            list.Model.SelectedSession = list.Model.Sessions.First(s => s.SerialNumber == "50800042");
            Assert.True(FormsHost.RunUntil(() => _host.Content is DeviceSessions d && d.Model.Sessions.Count == 1, 10));
            var sessions = (DeviceSessions)_host.Content;
            sessions.Model.Sessions[0].Selected = true;
            sessions.Model.SendSessions.Execute(null);
            // Sending shares the exported files; Share.LastRequest is checked for a multi-file
            // request titled DatalogSessions.
            Assert.True(FormsHost.RunUntil(() => Xamarin.Essentials.Share.LastRequest is Xamarin.Essentials.ShareMultipleFilesRequest r && r.Title == AppResources.DatalogSessions, 10));
            string csv = ((Xamarin.Essentials.ShareMultipleFilesRequest)Xamarin.Essentials.Share.LastRequest).Files.Single().FullPath;
            // The CSV name is the serial number followed by the session's start time.
            Assert.EndsWith("508000422024-03-04-090000.csv", csv);
            var lines = File.ReadAllLines(csv);
            // LEL, O₂ and CO.
            Assert.Equal(new[] { "04 Mar 2024,09:04:00,0,20.9,18", "04 Mar 2024,09:05:00,0,20.9,4" }, lines.TakeLast(2).Select(l => string.Join(",", l.Split(',').Take(5))));
        }

        [Fact]
        public void User_assigned_on_the_detector_is_stored_and_shown_on_the_compliance_view()
        {
            var tag = new DetectorTag(Load("pdmpro"));
            // Reading the detector sets CommonDevice.Globals.CurrentDevice, which is then passed
            // to AssignUser as its page data.
            ReadDetector(tag);
            var assign = (AssignUser)PageFactory.Instance.GetView<AssignUser>();
            _host.LoadContent(assign, CommonDevice.Globals.CurrentDevice);
            // The location comes from the detector's data.
            Assert.Equal("Plant room 2", assign.Model.Location);
            // Next stays disabled until a user name is entered.
            Assert.False(assign.Model.Next.CanExecute(null));

            assign.Model.UserName = "ABROWN";
            // The tap writes the user to the detector.
            Tap(assign.Model.Next, tag);

            // After the write the host moves to the compliance view, which shows the assigned
            // user.
            Assert.True(FormsHost.RunUntil(() => _host.Content is ComplianceView));
            var compliance = (ComplianceView)_host.Content;
            Assert.Equal("ABROWN", compliance.Model.User);
            Assert.True(Alert(AppResources.UserAssigned));
            // The device record in the database is polled until it holds the new last user.
            Assert.True(FormsHost.RunUntil(() => System.Threading.Tasks.Task.Run(Compliance.Data.Device.GetDevices).Result.Any(d => d.SerialNumber == "50200042" && d.LastUser == "ABROWN")));
            ReadDetector(tag);
            // A fresh read shows the user ID on the detector itself.
            Assert.Equal("ABROWN", CommonDevice.Globals.CurrentDevice.GetDeviceMessage<Snapshot0>().UserID.Setting);
        }

        [Fact]
        public void Bottle_read_from_its_tag_is_saved_with_its_gases()
        {
            // Emptying the bottle table lets Single below find the one bottle saved here.
            Database.Instance.DB.ExecuteAsync("delete from \"GasBottle\"").Wait();
            var options = BottleGas.GasOptions().ToList();
            // A bottle built in code; its packed form is what the tag carries.
            var packed = new GasBottle { Name = "Quad", PortNumber = "P-7", LotNumber = "L42", ExpireDate = new DateTime(2031, 7, 1), Volume = 58, Precision = 1 };
            var co = options.First(g => g.ASCIIGasName == "CO");
            co.Concentration = 50;
            packed.AddGas(co);
            // Nitrogen is added as the balance gas.
            packed.AddGas(options.First(g => g.IsBalanceGas && g.ASCIIGasName == "N2"));
            // The packed bottle goes into the tag's JSON under "ndef", for the editor's NFC read
            // to find.
            var tag = new DetectorTag(Load("pdmpro", root => root["ndef"] = packed.GetPacked()));
            var editor = (GasBottleEditorView)PageFactory.Instance.GetView<GasBottleEditorView>();
            _host.LoadContent(editor);

            Tap(editor.Model.ReadNFC, tag);
            // The editor is filled once the name arrives and Save becomes available.
            Assert.True(FormsHost.RunUntil(() => editor.Model.BottleName == "Quad" && editor.Model.Save.CanExecute(null)));
            // The expiry is shown as month and year only.
            Assert.Equal("07/2031", editor.Model.ExpiryDateAsString);
            editor.Model.Save.Execute(null);

            Assert.True(FormsHost.RunUntil(() => Alert(AppResources.BottleSaved)));
            var saved = GasBottle.LoadAll().Result.Single();
            saved.LoadGasses().Wait();
            // The saved gases give the mix label 50 ppm CO, with no mention of the balance gas.
            Assert.Equal(("Quad", "L42", "P-7", "50 ppm CO"), (saved.Name, saved.LotNumber, saved.PortNumber, saved.MixLabel));
        }
    }
}
