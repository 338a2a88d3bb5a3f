/*
 * Exercises the dock commands end to end against a Dock object attached as a USB device. A single
 * static SerialComms and UsbManager are shared by every test. Each test instance plugs in a fresh
 * Dock, and Dispose unplugs it. PingEnforcer, Communicator, LEDController and FaultMonitor are
 * singletons, so their state and event subscribers carry over between tests, and some tests
 * tolerate replies left from earlier ones. Waiting uses either Until, which spin-waits, or
 * FormsHost.RunUntil, which keeps the Forms loop running while popups come and go.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Hardware.Usb;
using Compliance.Data;
using Compliance.Droid;
using ComplianceInterfaces;
using EnforcerDock;
using Hoho.Android.UsbSerial.Driver;
using Hoho.Android.UsbSerial.Extensions;
using Rg.Plugins.Popup.Services;
using UIBits.Controls;
using USBComms;
using USBComms.Comms;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    /// <summary>
    /// The dock's jobs from PingEnforcer, LEDController and Upgrader through the Communicator and
    /// SerialComms to the dock stand-in, plugged in as a USB device of the Android stand-in. The
    /// poll loop runs throughout, as in the app.
    /// </summary>
    public class EnforcerTests : IDisposable
    {
        /// <summary>The screen dimming belongs to the activity, which these tests do not start.</summary>
        class Brightness : IBrightnessService
        {
            /// <summary>
            /// The no-op bodies are enough because the tests only need an IBrightnessService to be
            /// registered, not any effect from it.
            /// </summary>
            public void SetBrightness(float brightness) { }
            public void ResetBrightness() { }
            public void SetOnBattery(bool onbattery) { }
        }

        /// <summary>
        /// Keeps only the most recent progress report; each call overwrites Last, and the upgrade
        /// tests read its stage, finish and failure flags.
        /// </summary>
        class Listener : IUpgradeProgressListener
        {
            public IUpgradeProgress Last;
            public bool Progress(IUpgradeProgress progress) { Last = progress; return true; }
            public void StartNFC() { }
        }

        /// <summary>
        /// The GUID makes the folder unique per run; the alarm-monitor test points XDG_DATA_HOME
        /// here before opening the database.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceEnforcerTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static, so every test attaches and detaches its Dock on the same manager that
        /// SerialComms probes.
        /// </summary>
        static readonly UsbManager Usb = (UsbManager)Android.App.Application.Context.GetSystemService(Context.UsbService);
        /// <summary>
        /// One SerialComms for all tests; Plug replaces its port on each attach.
        /// </summary>
        static readonly SerialComms Serial = new SerialComms { usbManager = Usb };

        /// <summary>
        /// Runs once before the first test instance, so Forms is initialised and both services are
        /// registered before any Plug call.
        /// </summary>
        static EnforcerTests()
        {
            FormsHost.Init();
            DependencyService.RegisterSingleton<IBrightnessService>(new Brightness());
            // Registering the shared instance means code resolving ISerialComms gets the same
            // object whose port Plug sets.
            DependencyService.RegisterSingleton<ISerialComms>(Serial);
        }

        /// <summary>
        /// The Dock currently attached; Dispose needs it to detach the matching device.
        /// </summary>
        Dock _dock;
        /// <summary>
        /// A shorthand for the singleton; subscriptions made in a test must be removed or they keep
        /// firing in later tests.
        /// </summary>
        PingEnforcer Ping => PingEnforcer.Instance;

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts with a default Dock freshly
        /// plugged in.
        /// </summary>
        public EnforcerTests()
        {
            Plug(new Dock());
        }

        /// <summary>
        /// As MainActivity does on an attach: the drivers are found and SerialComms gets the first
        /// port. A reply to a message queued then shows that the messages left from the dock
        /// before have timed out.
        /// </summary>
        void Plug(Dock dock)
        {
            // On a second Plug, as in the big-endian test, the old Dock is detached first so that
            // Single() below finds exactly one driver.
            if (_dock != null)
                Dispose();
            _dock = dock;
            Usb.Attach(dock.Device);
            // Result blocks on the async probe, and Single() throws if no driver or more than one
            // is found; the first port of that driver is used.
            Serial.SetPort(new UsbSerialProber(UsbSerialProber.DefaultProbeTable).FindAllDriversAsync(Usb).Result.Single().Ports[0]);
            Assert.True(Communicator.Instance.IsConnected);
            // Start is called on every plug, including a replug within one test.
            Ping.Start();
            var version = new CommonComms.VersionNumbers();
            bool answered = false;
            version.MessageResponse += m => answered = true;
            Communicator.Instance.QueueMessage(version);
            // Allows 10 seconds rather than the default 3, because messages to the previous dock
            // may have to time out before this reply arrives.
            Until(() => answered, 10);
        }

        public void Dispose()
        {
            Serial.Port = null;
            Usb.Detach(_dock.Device);
        }

        static void Until(Func<bool> done, int seconds = 3)
        {
            // SpinUntil returns false when the time runs out, which turns into a failed assertion;
            // for example, 3 seconds gives a 3000 ms limit.
            Assert.True(SpinWait.SpinUntil(done, seconds * 1000));
        }

        /// <summary>A poll pass after plugging in, which starts the LED controller and fault monitor.</summary>
        void AwaitPoll()
        {
            // Waiting for the lid to be reported shut proves that PingEnforcer has read the dock's
            // sensor state.
            _dock.LidShut = true;
            Until(() => Ping.SensorState.State.Lid);
        }

        [Fact]
        public void Polling_reports_lid_battery_and_system_state_and_the_system_LED_shows_battery_power()
        {
            // The test expects this power value to be read back as battery power.
            _dock.PowerStatus = 0x02;
            _dock.BatteryLevel = 40;

            AwaitPoll();
            // A longer wait is used because the battery and system states may only arrive on a
            // later poll pass.
            Until(() => Ping.BatteryState?.BatteryState == 40 && Ping.SystemState?.Power == 0x02, 8);

            Assert.True(Ping.LastStatus.Available);
            Assert.True(Ping.BatteryState.OnBatteryPower);
            // Leds[0] is the system LED; with battery power it must turn yellow.
            Until(() => _dock.Leds[0] == (byte)LEDController.LEDColours.Yellow);
            // Opening the lid again checks that the poll also reports a change back.
            _dock.LidShut = false;
            Until(() => !Ping.SensorState.State.Lid);
        }

        [Fact]
        public void Opening_an_inlet_closes_the_other_inlets_and_closing_all_leaves_the_outlet()
        {
            ValveState reported = null;
            // The handler is kept in a variable so that exactly this delegate can be removed from
            // the singleton's event afterwards.
            PingEnforcer.HandleValveStatus seen = s => reported = s;
            Ping.ValveStatus += seen;

            Ping.SwitchValve(PingEnforcer.VALVES.FreshAir, true);
            Ping.SwitchValve(PingEnforcer.VALVES.Inlet2, true);
            Ping.SwitchValve(PingEnforcer.VALVES.Outlet, true);
            // Across these tests, FreshAir shows in InletValves as 0x01, Inlet1 as 0x02 and Inlet2
            // as 0x04, so 0x04 means only the last inlet opened stays open.
            Until(() => _dock.InletValves == 0x04 && _dock.OutletValves == 1);
            Ping.ReadValveState();
            Until(() => reported != null && reported.Inlet2 && !reported.FreshAir && reported.Outlet1);
            Ping.ValveStatus -= seen;

            // Only the inlets close; the outlet is still open afterwards.
            Ping.CloseAllValves();
            Until(() => _dock.InletValves == 0 && _dock.OutletValves == 1);
        }

        [Fact]
        public void Pump_speed_is_capped_at_full_and_the_reply_gives_the_current_drawn()
        {
            PumpSpeed reply = null;
            PingEnforcer.HandleSpeedStatus seen = (s, fault) => reply = s;
            Ping.SpeedStatus += seen;
            // Shutting every inlet first sets up the blocked-pump current asserted below.
            Ping.CloseAllValves();
            // Asks for 150, above full speed; both the dock and the reply show 100.
            Ping.PumpSpeed(150);
            // A reply to a stop left from an earlier test may come first.
            Until(() => reply?.Speed > 0);
            Ping.SpeedStatus -= seen;

            Assert.Equal(100, _dock.PumpSpeed);
            Assert.Equal(100, reply.Speed);
            // With every inlet shut the pump is blocked and draws double.
            Assert.Equal(600, reply.Current);
            // Stops the pump so later tests find it at zero.
            Ping.SwitchOffValvesAndPump();
            Until(() => _dock.PumpSpeed == 0);
        }

        [Fact]
        public void Fresh_air_flush_runs_the_pump_through_fresh_air_and_outlet_then_closes_all()
        {
            // The flush takes its pump speed from this global setup, as the dock's PumpSpeed of 60
            // shows.
            ComplianceData.Globals.EnforcerSetup = new EnforcerSetup { PumpSpeed = 60 };

            Ping.FreshAirFlush(1);
            Until(() => _dock.PumpSpeed == 60 && _dock.InletValves == 1 && _dock.OutletValves == 1);
            Until(() => !Ping.IsFreshAirFlushing);

            // Once the flush has ended, its progress reads 1.
            Assert.Equal(1, Ping.FreshAirFlushProgress);
            // Unlike CloseAllValves, the flush also closes the outlet.
            Until(() => _dock.PumpSpeed == 0 && _dock.InletValves == 0 && _dock.OutletValves == 0);
        }

        [Fact]
        public void Coil_selection_is_confirmed_by_the_dock()
        {
            NFCCoilOptions? confirmed = null;
            PingEnforcer.HandleCoilStatus seen = c => confirmed = c;
            Ping.CoilStatus += seen;
            Ping.SwitchCoil(NFCCoilOptions.Tag);
            Until(() => confirmed == NFCCoilOptions.Tag);
            Ping.CoilStatus -= seen;

            // The dock stores the coil as the enum's byte value.
            Assert.Equal((byte)NFCCoilOptions.Tag, _dock.Coil);
        }

        [Fact]
        public void Flow_sensors_read_vacuum_and_flow_from_a_dock_that_sends_high_bytes_first()
        {
            // Plug detaches the default Dock before attaching one that sends high bytes first.
            Plug(new Dock(bigEndian: true));
            FlowSensors flows = null;
            PingEnforcer.HandleFlowStatus seen = f => flows = f;
            Ping.FlowStatus += seen;

            Ping.SwitchValve(PingEnforcer.VALVES.FreshAir, true);
            Ping.PumpSpeed(50);
            Ping.ReadFlowSensors();
            Until(() => flows != null);
            Ping.FlowStatus -= seen;

            // The communicator must detect the byte order; the expected 0.5 kPa and 500 only come
            // out if the high byte is taken first.
            Assert.True(Communicator.Instance.IsBigEndian);
            Assert.Equal(0.5, flows.VACPressureSensorKPA);
            Assert.Equal(500, flows.FlowPressureSensor);
        }

        [Fact]
        public void Short_valve_and_flow_replies_are_not_read_past_their_end()
        {
            // STX, command, length 1, one data byte, checksum.
            byte[] Frame(byte cmd) => new byte[] { 2, cmd, 1, 4, (byte)(2 + cmd + 1 + 4) };

            // Each frame declares one data byte, which is too short for a full reply; the checksum
            // is the sum of the bytes before it, for example 2+48+1+4 = 55 for command 48.
            var valves = new ValveState();
            Assert.True(valves.SetResponse(Frame(48)));
            Assert.False(valves.Inlet2);
            // FlowSensors rejects the short frame, whereas ValveState accepts it and leaves Inlet2
            // unset.
            Assert.False(new FlowSensors().SetResponse(Frame(CommandNumber.FLOWSENSORS)));
        }

        [Fact]
        public void Gas_pressures_give_psi_per_gauge_and_mark_a_missing_gauge()
        {
            _dock.Pressures[1] = 470;
            // Gauge 2 reads 0xFFFF, so it is marked neither valid nor connected, while gauge 1 at
            // 470 converts to about 181.3 psi (one decimal place).
            _dock.Pressures[2] = 0xFFFF;
            var gp = new GasPressures();
            bool answered = false;
            gp.MessageResponse += m => answered = true;
            Communicator.Instance.QueueMessage(gp);
            Until(() => answered);

            Assert.Equal(3, gp.NumberBottles);
            Assert.Equal(new[] { true, true, false }, gp.PressureValid);
            Assert.Equal(181.3, gp.PressuresPSI[1], 1);
            Assert.Equal(new[] { true, true, false }, gp.PressureConnected);
        }

        [Fact]
        public void Bottle_LEDs_take_colour_and_flash_state_and_go_off_together()
        {
            // Bottle 1 maps to Leds[2], because Leds[0] is the system LED; 0x17 is the byte the
            // dock holds for white with Flash1.
            LEDController.Instance.SetBottleLED(1, LEDController.LEDColours.White, LEDController.LEDStates.Flash1);
            Until(() => _dock.Leds[2] == 0x17);

            LEDController.Instance.SetAllBottleLED(LEDController.LEDColours.Off);
            // Skip(1) leaves the system LED out of the check.
            Until(() => _dock.Leds.Skip(1).All(l => l == 0));
        }

        [Fact]
        public async Task Alarm_monitor_finds_what_lies_within_the_setup_limits()
        {
            // Must be set before OpenDatabase for the database to be placed under AppData.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            await Database.Instance.OpenDatabase();
            // Clearing the table first leaves the saved setup as the only one.
            await Database.Instance.DB.DeleteAllAsync<EnforcerSetup>();
            await new EnforcerSetup { MinimumLightIntensity = 1000, Frequency0_Min = 136, Frequency0_Max = 204, Frequency1_Min = 4180, Frequency1_Max = 4620 }.Save();
            _dock.VibratorFrequency = 170;
            _dock.VibratorAmplitude = 300;
            // The buzzer sounds above band 1.
            _dock.BuzzerFrequency = 5000;
            _dock.BuzzerAmplitude = 800;
            _dock.AlarmLight = 2500;
            _dock.AlarmLightPulses = 6;

            bool? running = null;
            EndAlarmTest result = null;
            PingEnforcer.HandleAlarmMonitorUpdate seen = (r, s) => { running = r; result = s; };
            Ping.AlarmMonitorUpdate += seen;
            Ping.StartAlarmMonitor();
            // Waits for both the event and the dock to show the test running before stopping.
            Until(() => running == true && _dock.AlarmTestRunning);
            Ping.StopAlarmMonitor();
            // The final result arrives with the update that reports running as false.
            Until(() => running == false);
            Ping.AlarmMonitorUpdate -= seen;

            Assert.True(result.Valid);
            Assert.Equal(170, result.PeakFrequency0);
            Assert.Equal(300, result.PeakAmplitude0);
            Assert.Equal(0, result.PeakFrequency1);
            Assert.Equal(6, result.LightPulseCount);
        }

        [Fact]
        public void Reset_stops_the_pump_and_closes_the_valves()
        {
            Ping.SwitchValve(PingEnforcer.VALVES.Inlet1, true);
            Ping.PumpSpeed(40);
            // 2 in InletValves is Inlet1.
            Until(() => _dock.PumpSpeed == 40 && _dock.InletValves == 2);

            var reset = new USBComms.Comms.Reset();
            bool answered = false;
            reset.MessageResponse += m => answered = true;
            Communicator.Instance.QueueMessage(reset);
            Until(() => answered);

            // The dock itself clears the pump and inlets when it handles the reset message.
            Assert.Equal(0, _dock.PumpSpeed);
            Assert.Equal(0, _dock.InletValves);
        }

        [Fact]
        public void A_pump_fault_bit_stops_pump_and_valves_and_turns_the_open_bottle_red_until_it_clears()
        {
            AwaitPoll();
            Ping.SwitchValve(PingEnforcer.VALVES.Inlet1, true);
            Ping.PumpSpeed(80);
            Until(() => _dock.PumpSpeed == 80 && _dock.InletValves == 2);

            // Sets the fault bit that FaultMonitor reports as pumpfault.
            _dock.Faults = 0x04;
            Until(() => FaultMonitor.Instance.ActiveFaults.Any(f => f.FaultType == FaultType.pumpfault), 10);
            Until(() => _dock.PumpSpeed == 0 && _dock.InletValves == 0);
            // Leds[2] belongs to the bottle of the open Inlet1, which turns red.
            Until(() => _dock.Leds[2] == (byte)LEDController.LEDColours.Red);
            Assert.False(FaultMonitor.Instance.OKToCalibrate);
            // GetPumpStatus returns true and gives the fault text while the pump fault is active.
            Assert.True(FaultMonitor.Instance.GetPumpStatus(out string status));
            Assert.Equal("Pump fault", status);
            Assert.Contains(EnforcerFaultLog.Instance.Faults, f => f.Fault == "pumpfault");

            _dock.Faults = 0;
            // Clearing the bit lets the monitor recover on later polls, and the bottle LED goes
            // off.
            Until(() => FaultMonitor.Instance.OKToCalibrate, 10);
            Until(() => _dock.Leds[2] == 0);
        }

        [Fact]
        public void A_dock_that_stops_answering_times_messages_out_and_raises_a_comms_fault()
        {
            AwaitPoll();
            // From now on the dock ignores every message, including polls.
            _dock.Answering = false;
            var gp = new GasPressures();
            string why = null;
            bool timedOut = false;
            gp.MessageFail += (m, w) => why = w;
            // |= keeps the flag true once gp has timed out, even while timeouts of poll messages
            // also raise this event.
            HandleIncomingMessage seen = m => timedOut |= m == gp;
            Communicator.Instance.MessageTimeout += seen;
            Communicator.Instance.QueueMessage(gp);
            Until(() => timedOut);
            Communicator.Instance.MessageTimeout -= seen;

            Assert.Equal("Timeout", why);
            // The timeout also marks the dock unavailable and raises a comms fault.
            Assert.False(Ping.LastStatus.Available);
            Assert.Contains(FaultMonitor.Instance.ActiveFaults, f => f.FaultType == FaultType.commstimeout);
        }

        /// <summary>
        /// Runs the upgrade with a 300-byte image naming version 0.50, answering the boot-mode
        /// prompt with Yes after atPrompt has run.
        /// </summary>
        Listener Upgrade(Action atPrompt)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            // "0.50\n" is 5 ASCII bytes, and 295 more bytes bring the image to 300.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("0.50\n").Concat(Enumerable.Range(0, 295).Select(i => (byte)i)).ToArray());
            var info = new UpgradeInfo { FirmwarePath = path, FirmwareVersion = "0.50" };
            var listener = new Listener();
            var upgrader = new Upgrader();
            // Prepare runs before Start, with the same info, listener and communicator.
            upgrader.PrepareUpgrade(info, UpgradeMethods.Dock, listener, Communicator.Instance);
            upgrader.StartUpgrade(info, UpgradeMethods.Dock, listener, Communicator.Instance);

            Press("btnYes", atPrompt);
            // The upgrade either finishes or shows another popup; that popup is dismissed with
            // Cancel so the listener can report the end.
            Assert.True(FormsHost.RunUntil(() => listener.Last?.IsFinished == true || PopupNavigation.Instance.PopupStack.Count > 0, 10));
            if (!listener.Last.IsFinished)
                Press("btnCancel", null);
            Assert.True(FormsHost.RunUntil(() => listener.Last.IsFinished));
            return listener;
        }

        static void Press(string button, Action first)
        {
            AlertPopup popup = null;
            // LastOrDefault takes the topmost AlertPopup, which the lambda stores for the click
            // below.
            Assert.True(FormsHost.RunUntil(() => (popup = PopupNavigation.Instance.PopupStack.OfType<AlertPopup>().LastOrDefault()) != null, 10));
            // The action runs while the prompt is still open, before the upgrade continues.
            first?.Invoke();
            popup.FindByName<Button>(button).SendClicked();
            // Waits until the popup has been removed from the stack.
            Assert.True(FormsHost.RunUntil(() => !PopupNavigation.Instance.PopupStack.Contains(popup)));
        }

        [Fact]
        public void Upgrader_sends_the_image_in_CRC_chained_blocks_and_the_dock_runs_the_new_version()
        {
            var listener = Upgrade(null);

            Assert.Equal("Upgrade to V0.50 complete", listener.Last.Stage);
            Assert.False(listener.Last.HasFailed);
            // 128 + 128 + 44 = 300, so the whole image, version line included, reaches the dock.
            Assert.Equal(new[] { 128, 128, 44 }, _dock.FirmwareBlocks.Select(b => b.Length));
            Assert.Equal("0.50", _dock.Firmware);
        }

        [Fact]
        public void Upgrade_end_is_refused_when_the_secret_was_made_with_another_serial_number()
        {
            // The dock's serial number changes at the boot-mode prompt, so the final secret no
            // longer matches.
            var listener = Upgrade(() => _dock.SerialNumber = "ENF000999");

            Assert.True(listener.Last.HasFailed);
            Assert.Equal(Language.ResX.AppResources.UpgradeCRCFailed, listener.Last.Stage);
            // The dock keeps its earlier firmware version.
            Assert.Equal("0.45", _dock.Firmware);
        }
    }
}
