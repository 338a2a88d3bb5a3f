using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BLEComms;
using BLERadio;
using CommonComms;
using Compliance.Data;
using ComplianceInterfaces;
using ComplianceLib.ViewModels.DataLogs;
using GasDetector;
using Rg.Plugins.Popup.Services;
using UIBits.Controls;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    /// <summary>
    /// The BLE link's jobs through Helper, Connector, Scanner and Communicator, over the radio
    /// stand-in, to the detector stand-in's BLE side.
    /// </summary>
    public class BLETests : IDisposable
    {
        /// <summary>
        /// One instance is shared by every test, so whatever a test puts in range must be taken out
        /// again in Dispose, or it stays visible to later scans and connects.
        /// </summary>
        static readonly Radio Radio = new Radio();

        /// <summary>
        /// Runs once, before the first instance, so the shared radio is registered a single time
        /// even though xUnit creates a new BLETests object for each test.
        /// </summary>
        static BLETests()
        {
            FormsHost.Init();
            DependencyService.RegisterSingleton<IBLERadio>(Radio);
        }

        /// <summary>
        /// The test polls Found while results are still arriving, so both filling and reading
        /// happen under a lock on the list.
        /// </summary>
        class ScanHandler : IScanResultHandler
        {
            public readonly List<BLEDevice> Found = new List<BLEDevice>();
            public bool Done;
            public void ScanResult(BLEDevice device) { lock (Found) Found.Add(device); }
            public void ScanDone() { Done = true; }
        }

        /// <summary>The detector gone quiet: it advertises and links, and answers nothing.</summary>
        class Mute : IPeripheral
        {
            /// <summary>
            /// Forwards address, name and advertising data so it scans and connects like the
            /// wrapped detector, but Write drops every byte and Notify ignores handlers, so no
            /// reply ever comes back.
            /// </summary>
            readonly IPeripheral _peripheral;
            public Mute(IPeripheral peripheral) { _peripheral = peripheral; }
            public string Address => _peripheral.Address;
            public string Name => _peripheral.Name;
            public byte[] ManufacturerData => _peripheral.ManufacturerData;
            public void Write(byte[] data) { }
            public event Action<byte[]> Notify { add { } remove { } }
        }

        /// <summary>
        /// Loaded fresh from data/pdmpro.json beside the test binaries for each test, so changes
        /// one test makes to its detector do not reach another.
        /// </summary>
        readonly DetectorRadio _detector = new DetectorRadio(Detector.Load(Path.Combine(AppContext.BaseDirectory, "data", "pdmpro.json")));
        /// <summary>
        /// Records every peripheral this test put in range, so Dispose can remove each one from the
        /// shared radio.
        /// </summary>
        readonly List<IPeripheral> _inRange = new List<IPeripheral>();
        /// <summary>
        /// ConnectionStatusChanged values in the order they arrived; one connect followed by one
        /// drop must give exactly true, false.
        /// </summary>
        readonly List<bool> _status = new List<bool>();

        public BLETests()
        {
            // Helper is static, so this handler is removed again in Dispose; left attached, it
            // would add later tests' status changes to this list.
            Helper.ConnectionStatusChanged += Status;
        }

        public void Dispose()
        {
            // Blocks until the disconnect task completes, so the link is down before the handler
            // is unhooked and the peripherals leave the radio.
            Helper.Disconnect(false).Wait();
            Helper.ConnectionStatusChanged -= Status;
            foreach (var peripheral in _inRange)
                Radio.Leave(peripheral);
        }

        void Status(bool connected)
        {
            lock (_status) _status.Add(connected);
        }

        void Enter(IPeripheral peripheral)
        {
            _inRange.Add(peripheral);
            Radio.Enter(peripheral);
        }

        /// <summary>As the pairing screen connects a chosen device with its PIN (and the serial number it lists).</summary>
        void Connect(IPeripheral peripheral, string pin, string serial = null)
        {
            // Enter comes first because the connection id is taken from the radio via Radio.Id.
            // DeviceType 2 is the type the scan test sees this detector report.
            Enter(peripheral);
            Helper.Connect(new BLEDevice { ConnectionId = Radio.Id(peripheral), PIN = pin, DeviceType = 2, SerialNumber = serial });
            // Only the link has to come up within 5000 ms. A wrong PIN still connects, and it is
            // refused only on the first message.
            Assert.True(SpinWait.SpinUntil(() => Helper.IsConnected, 5000));
        }

        /// <summary>Queues the message; "" once it has its reply, else why it failed.</summary>
        static string Send(ICommsMessage m)
        {
            // A null result means no outcome yet. The handlers are attached before the message is
            // queued, so a reply that comes back at once is not missed.
            string result = null;
            m.MessageResponse += r => result = "";
            m.MessageFail += (r, why) => result = why;
            Communicator.Instance.QueueMessage(m);
            Assert.True(SpinWait.SpinUntil(() => result != null, 5000));
            return result;
        }

        [Fact]
        public void ScanReportsTheDetectorInRange()
        {
            Enter(_detector);
            var handler = new ScanHandler();
            Helper.ScanNow(handler);

            Assert.True(SpinWait.SpinUntil(() => { lock (handler.Found) return handler.Found.Count > 0; }, 5000));
            // The scan is stopped and ScanDone awaited before the first result is read, so the
            // handler gets no more results after this point.
            Helper.StopScan();
            Assert.True(SpinWait.SpinUntil(() => handler.Done, 5000));
            var found = handler.Found[0];
            Assert.Equal("00000000-0000-0000-0000-pdm-0042", found.ConnectionId);
            Assert.Equal("PDM+ PRO 42", found.Name);
            Assert.Equal(2, found.DeviceType);
            Assert.Equal("PDM+ PRO", found.DeviceName);
        }

        [Fact]
        public void ConnectWithThePINThenMessagesGetTheirRepliesUntilTheLinkDrops()
        {
            Connect(_detector, "12345");
            // The PIN text 12345 is kept as the number 12345 (0x3039). The framing test shows this
            // value appended little-endian to BLE frames, here as 0x39, 0x30, 0, 0.
            Assert.Equal(12345u, CommonComms.Globals.CurrentDeviceBLEPIN);
            Assert.Equal(Radio.Id(_detector), Helper.ConnectedDevice.ConnectionId);
            Assert.True(Communicator.Instance.IsConnected);

            var snapshot = new Snapshot0();
            var sensors = new SensorSnapshot { SensorPair = 0 };
            // The sensor request is added as a follow-up when the snapshot gets its reply, so it
            // is sent after that reply. Its own reply comes later, which is why the test waits for
            // Sensor1 separately.
            snapshot.MessageResponse += m => m.FollowUpMessages.Add(sensors);
            Assert.Equal("", Send(snapshot));
            Assert.Equal("50200042", snapshot.SerialNumber.Setting);
            Assert.True(SpinWait.SpinUntil(() => sensors.Sensor1 != null, 5000));
            Assert.Equal(new uint[] { 70, 43 }, new[] { sensors.Sensor0.SensorType, sensors.Sensor1.SensorType });

            // The asserts follow with no wait, so the drop has to reach Helper, Communicator and
            // Connector before Leave returns.
            Radio.Leave(_detector);
            Assert.False(Helper.IsConnected);
            Assert.Null(Helper.ConnectedDevice);
            Assert.False(Communicator.Instance.IsConnected);
            Assert.False(Connector.Instance.IsConnectedOrConnecting);
            Assert.Equal(new[] { true, false }, _status);
        }

        [Fact]
        public void MessageTimesOutWhenTheDetectorIsSilent()
        {
            // The link comes up as usual because connecting needs no reply; only messages go
            // unanswered.
            Connect(new Mute(_detector), "12345");
            var version = new VersionNumbers();
            ICommsMessage timedOut = null;
            // Communicator.Instance is shared, so the handler is removed in finally whatever the
            // outcome.
            HandleIncomingMessage timeout = m => timedOut = m;
            Communicator.Instance.MessageTimeout += timeout;
            try
            {
                // Send waits 5000 ms, so the communicator's own timeout must fire within that time
                // for "Timeout" to be seen.
                Assert.Equal("Timeout", Send(version));
            }
            finally
            {
                Communicator.Instance.MessageTimeout -= timeout;
            }
            // The timeout event carries the same message object that was queued, not a copy.
            Assert.Same(version, timedOut);
        }

        [Fact]
        public void WhatWasQueuedWithNoLinkDoesNotTimeOutOnTheNextLink()
        {
            // The detector connects, leaves, and connects again. A message queued in the gap must
            // not time out once the new link is up.
            Connect(_detector, "12345");
            Radio.Leave(_detector);
            // As the live-readings screen stops live logging when it closes with the detector gone.
            Communicator.Instance.QueueMessage(new LiveLogActive { LogActive = false, Sending = true });
            Connect(_detector, "12345");

            // Collects every timeout raised during the exchange on the new link; the list is
            // locked because the event can be raised while the test reads it.
            var timedOut = new List<ICommsMessage>();
            HandleIncomingMessage timeout = m => { lock (timedOut) timedOut.Add(m); };
            Communicator.Instance.MessageTimeout += timeout;
            try
            {
                Assert.Equal("", Send(new Snapshot0()));
            }
            finally
            {
                Communicator.Instance.MessageTimeout -= timeout;
            }
            // Neither the LiveLogActive queued while the link was down nor the snapshot may have
            // timed out.
            Assert.Empty(timedOut);
        }

        [Fact]
        public void WrongPINGetsTheFailedPairingError()
        {
            // The detector accepts the link with the wrong PIN. The refusal comes on the first
            // message as error code 5, reported both as the MessageFail text and as an incoming
            // CommsMessageError.
            Connect(_detector, "54321");
            CommsMessageError error = null;
            HandleIncomingMessage incoming = m => error = m as CommsMessageError;
            Communicator.Instance.IncomingMessage += incoming;
            try
            {
                Assert.Equal("Error response code: 5", Send(new Snapshot0()));
                Assert.True(SpinWait.SpinUntil(() => error != null, 5000));
            }
            finally
            {
                Communicator.Instance.IncomingMessage -= incoming;
            }
            Assert.Equal(ErrorCode.BleBleakPair, error.Error);
        }

        [Fact]
        public void PDMPROListsAndDownloadsItsSessionsOverTheLink()
        {
            // Points the app data folder at a new temporary folder, so the files the extraction
            // writes land there and not in another test's data.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ComplianceBLETests-" + Guid.NewGuid().ToString("N")));
            Connect(_detector, "12345");
            // The registered device of type 2 is the one whose extractor talks to the connected
            // detector.
            var device = DeviceFactory.Factory.Instance.Devices.First(d => d.DeviceType == 2);
            var extractor = device.LogExtractor;
            Assert.True(extractor.AvailableViaBLE);
            var sessions = new List<ILogSession>();
            bool done = false;
            // Subscribe takes one handler per session and one for completion. Disposing the
            // subscription after the wait ends it even if the listing is still running.
            using (extractor.ExtractSessions(Communicator.Instance, UpgradeMethods.BLE).Subscribe(p => sessions.Add(p.LogSession), () => done = true))
                Assert.True(SpinWait.SpinUntil(() => done, 5000));

            Assert.Equal(new[] { 1, 2 }, sessions.Select(s => s.Session));
            Assert.Equal("01 Mar 2024 08:00", sessions[0].SummaryLines[1]);
            // 10 min at 60 s and 5 min at 30 s, the first reading included.
            Assert.Equal(new[] { 11, 11 }, sessions.Select(s => s.NumberSavedReadings));

            // The first session's readings, with their temperatures, down to a session file.
            var progress = new List<ILogProgress>();
            // Progress reports are collected until one reports Finished. That last report carries
            // the downloaded log as its LogData.
            using (extractor.ExtractLogSession(device, Communicator.Instance, UpgradeMethods.BLE, sessions[0]).Subscribe(progress.Add))
                Assert.True(SpinWait.SpinUntil(() => progress.LastOrDefault()?.Finished == true, 5000));
            var log = (ComplianceData.DataLog)progress.Last().LogData;
            Assert.Equal(11, log.Values.Count);
            Assert.Equal(("20.9", "21.0"), (log.Values[0].Values[0].Value, log.Values[0].Values[2].Value));
        }

        [Fact]
        public async System.Threading.Tasks.Task LiveReadingsGoToTheServerWithTheDetectorsBattery()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ComplianceBLETests-" + Guid.NewGuid().ToString("N")));
            // The database opens in the fresh folder before the config is saved into it.
            await Database.Instance.OpenDatabase();
            using (var server = new CloudServer.Server())
            {
                server.Start(0);
                // Both cloud addresses point at the local server. SetDeviceType(0) then loads this
                // saved config into the globals the live-reading code uses.
                await new DeviceLinkConfig { UseCloud = true, ComplianceURL = server.BaseUrl, ServerURL = server.BaseUrl + "/live" }.Save();
                await ComplianceData.Globals.SetDeviceType(0);
                // The serial number listed at connect time is the one the server must receive, the
                // same one the snapshot test reads from this detector.
                Connect(_detector, "12345", "50200042");
                var screen = new Compliance.ViewModels.DeviceLink.LiveReading();
                screen.Open(null, null);
                Assert.True(FormsHost.RunUntil(() => server.LiveLogs.Count > 0, 20));
                screen.Close();
                var log = server.LiveLogs[0];
                // The serial comes from the connect, and the battery level and first channel
                // reading come from the detector's data.
                Assert.Equal(("50200042", "87", "20.9"), ((string)log["serial"], (string)log["bat"], (string)log["ch1"]));
            }
            // ComplianceData.Globals is static, so the cloud config loaded here is cleared so
            // later tests do not use it.
            ComplianceData.Globals.Config = null;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DeleteAllOverTheLinkEmptiesTheListOnlyOnTheDetectorsConfirmation(bool confirms)
        {
            // The detector clears its log and confirms; one with no log to clear answers an error.
            var detector = new DetectorRadio(SetupScreenTests.Load("pdmpro", root => { if (!confirms) root.AsObject().Remove("log"); }));
            // Both cases use the same steps up to the delete. Only the detector's answer differs,
            // decided by whether its data still has a log.
            Connect(detector, "12345");
            var screen = new SessionExtractor();
            screen.Open(null, DeviceFactory.Factory.Instance.Devices.First(d => d.DeviceType == 2));
            Assert.True(FormsHost.RunUntil(() => screen.Summaries.Count == 2 && !screen.IsBusy));

            // Delete asks for confirmation with an AlertPopup. The test presses its Yes button and
            // waits until the popup has left the popup stack.
            screen.Delete.Execute(null);
            AlertPopup popup = null;
            Assert.True(FormsHost.RunUntil(() => (popup = PopupNavigation.Instance.PopupStack.OfType<AlertPopup>().LastOrDefault()) != null));
            popup.FindByName<Button>("btnYes").SendClicked();
            Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.Contains(popup)));
            // Messages go in turn, so once this one has its reply the delete has had its own.
            Assert.Equal("", Send(new VersionNumbers()));

            // With no confirmation the list keeps its two sessions and RunUntil returns false, so
            // comparing with confirms checks both outcomes in one line.
            Assert.Equal(confirms, FormsHost.RunUntil(() => screen.Summaries.Count == 0, 1));
            screen.Close();
            if (confirms)
            {
                // Listing the emptied log again ends with no sessions.
                var sessions = new List<ILogSession>();
                bool done = false;
                using (DeviceFactory.Factory.Instance.Devices.First(d => d.DeviceType == 2).LogExtractor.ExtractSessions(Communicator.Instance, UpgradeMethods.BLE).Subscribe(p => sessions.Add(p.LogSession), () => done = true))
                    Assert.True(SpinWait.SpinUntil(() => done, 5000));
                Assert.Empty(sessions);
            }
        }
    }
}
