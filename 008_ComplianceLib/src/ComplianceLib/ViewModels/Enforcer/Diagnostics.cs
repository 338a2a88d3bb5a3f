/*
 * Runs a fixed series of checks on the unit's pump, valves, vacuum sensor and NFC alarm, records
 * each check's outcome in CompletedTests and, when every check passes, saves the measured
 * calibration. Open builds the checks once as DiagnosticTest entries, each with a starting step
 * number (100 to 600) and an action that starts the check and then blocks in WaitTestDone. Replies
 * from the unit arrive through the valve, flow and pump-speed handlers. These switch on the shared
 * _test_sequence step, send the next command and end the check through PassCurrentTest or
 * FailCurrentTest. Those calls either set _nextEvent to release the runner task started by
 * StartRun, or stop the whole run through StopRun and _killEvent.
 */
using System;
using System.Threading;
using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceDebug;
using ComplianceInterfaces;
using ComplianceLib;
using ComplianceLib.ViewModels.CalAndBump;
using ComplianceLib.ViewModels.Enforcer;
using ComplianceLib.Views.Enforcer;
using Language.ResX;
using USBComms;
using USBComms.Comms;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace ComplianceLib.ViewModels.Enforcer
{
    public class Diagnostics : BaseViewWithBackModel, IDiagnostic
    {
        /// <summary>
        /// _killEvent ends a run early (abort, Close, lost unit, stopping failure); _nextEvent
        /// marks the current check as finished. Both are auto-reset, so a signal stays pending
        /// until a waiter consumes it.
        /// </summary>
        AutoResetEvent _killEvent, _nextEvent;
        /// <summary>
        /// Filled in step by step by the reply handlers and saved only at the end of a fully
        /// passing run.
        /// </summary>
        Compliance.Data.EnforcerCalibration _calibration;
        /// <summary>
        /// Limits, speeds and delays that every check reads; loaded in Open, so Start must not run
        /// before Open has finished.
        /// </summary>
        Compliance.Data.EnforcerSetup _setup;
        /// <summary>
        /// Opened by the alarm check when an NFC tag is seen, with this object passed as its page
        /// data.
        /// </summary>
        AlarmTest _AlarmTest;
        /// <summary>
        /// Set by the Start command when it aborts and by Close; WaitTestDone and the runner task
        /// use it to report Aborted rather than a plain failure.
        /// </summary>
        bool _aborted;
        /// <summary>
        /// Static, so the built checks outlive this instance; Open rebuilds them whenever this
        /// instance's CompletedTests is still null.
        /// </summary>
        public static System.Collections.Generic.List<DiagnosticTest> Tests;
        /// <summary>
        /// _test_sequence is the state-machine step: its hundreds digit names the check and the
        /// lower digits the stage reached, e.g. 203 is the third stage of the check that starts at
        /// 200. _test_index indexes both Tests and CompletedTests, which Open fills in the same
        /// order.
        /// </summary>
        int _test_sequence, _test_index;
        /// <summary>
        /// Starts true for each run and goes false in FailCurrentTest or when the unit is lost. The
        /// calibration is saved only if it is still true at the end of the run.
        /// </summary>
        bool _result;

        /// <summary>
        /// Toggles between starting and aborting a run; its can-execute state follows CanRun.
        /// </summary>
        public Command Start { get; set; }

        public Diagnostics() : base()
        {
            Title = AppResources.RunDiagnostics;
            _killEvent = new AutoResetEvent(false);
            _nextEvent = new AutoResetEvent(false);
            // OnDiagnostic is set so the alarm page knows it was opened from this run.
            _AlarmTest = new AlarmTest { OnDiagnostic = true };

            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });
            Back = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.SettingsHomePage>());
            });

            // Pressing while Running aborts: _aborted is set first so the woken runner records
            // Aborted rather than a failure.
            Start = new Command(() =>
            {
                if (Running)
                {
                    _aborted = true;
                    StopRun();
                }
                else
                {
                    StartRun();
                }
            }, () => { return CanRun; });
        }

        /// <summary>
        /// Marks the current row red. With stop true the whole run ends through StopRun; with stop
        /// false only _nextEvent is set, so the runner moves on to the next check, but _result
        /// stays false and no calibration is saved. Calls made after the last check, when
        /// _test_index equals the row count, are ignored.
        /// </summary>
        public void FailCurrentTest(string why, string status, bool stop,string status2="")
        {
            Log.Debug($"Test {_test_index} failed {status}, {status2}");
            if (_test_index < CompletedTests.Count)
            {
                CompletedTests[_test_index].Result = why;
                CompletedTests[_test_index].Status = status;
                CompletedTests[_test_index].Status2 = status2;
                CompletedTests[_test_index].ResultBackgroundColour = Color.Red;
                CompletedTests[_test_index].ResultTextColour = Color.White;
               
                _result = false;
                if (stop)
                {
                    StopRun();
                }
                else
                {
                    _nextEvent.Set();
                }
            }
        }

        /// <summary>
        /// Marks the current row green and releases the runner to the next check. It does not touch
        /// _result, so an earlier failure still fails the run.
        /// </summary>
        public void PassCurrentTest(string why, string status, string status2="")
        {
            Log.Debug($"Test {_test_index} passed {status}, {status2}");
            if (_test_index < CompletedTests.Count)
            {
                CompletedTests[_test_index].Result = why;
                CompletedTests[_test_index].Status = status;
                CompletedTests[_test_index].Status2 = status2;
                CompletedTests[_test_index].ResultBackgroundColour = Color.Green;
                CompletedTests[_test_index].ResultTextColour = Color.White;
                _nextEvent.Set();
            }
        }

        /// <summary>
        /// Updates the progress text of the current row; unlike the pass and fail methods it does
        /// not check _test_index against the row count.
        /// </summary>
        public void SetCurrentTestStatus(string status, string status2="")
        {
            Log.Debug($"Test {_test_index} status {status},{status2}");
            CompletedTests[_test_index].Status = status;
            CompletedTests[_test_index].Status2 = status2;
        }
            

        /// <summary>
        /// Returns 0 when killed, 1 when the check finished, or WaitHandle.WaitTimeout. A timeout
        /// fails the check and stops the run.
        /// </summary>
        int WaitTestDone(int timeout)
        {
            // Consumes any _nextEvent signal already pending, so only a signal raised after this
            // point ends the wait.
            _nextEvent.WaitOne(1);
            var whichOne = WaitHandle.WaitAny(new[] { _killEvent, _nextEvent }, timeout);
            if (whichOne == WaitHandle.WaitTimeout)
            {
                FailCurrentTest(AppResources.TimeoutOnly, "",true);
            }
            // A kill signal also comes from a lost connection; only a user abort or Close is
            // recorded as Aborted here.
            if (whichOne == 0 && _aborted)
            {
                FailCurrentTest(AppResources.Aborted, "",true);
            }
            return whichOne;
        }

        /// <summary>
        /// Sets the speed through PingEnforcer, then after one second queues a PumpSpeed message
        /// whose reply goes to Instance_SpeedStatus and whose failure stops the run. The sleep
        /// blocks the caller: the runner task in the speed checks, or the flow handler when the
        /// pump is switched off at step 504. With silent true it also shows a pump on/off status
        /// line.
        /// </summary>
        void SetPumpSpeed(int speed, bool silent = false)
        {
            if (silent)
            {
                if (speed == 0 )
                {
                    SetCurrentTestStatus(AppResources.TurningPumpOff);
                }
                else
                {
                    SetCurrentTestStatus(AppResources.TurningPumpOn);
                }
            }
            PingEnforcer.Instance.PumpSpeed(speed);
            Thread.Sleep(1000);
            var set_spd = new PumpSpeed();
            set_spd.Sending = false;
            set_spd.MessageResponse += Spd_MessageResponse;
            set_spd.MessageFail += Spd_MessageFail;
            USBComms.Communicator.Instance.QueueMessage(set_spd);
        }

        /// <summary>
        /// Queues the same PumpSpeed message type; the handler reads the reply's Current as the
        /// pump current for whatever step is active.
        /// </summary>
        void RequestPumpCurrent()
        {
            SetCurrentTestStatus(AppResources.MeasuringPumpCurrent);
            var get_spd = new PumpSpeed();
            get_spd.MessageResponse += Spd_MessageResponse;
            get_spd.MessageFail += Spd_MessageFail;
            get_spd.Sending = false;
            USBComms.Communicator.Instance.QueueMessage(get_spd);
        }

        /// <summary>
        /// Any failed speed message stops the run, whichever step sent it.
        /// </summary>
        void Spd_MessageFail(ICommsMessage m, string why)
        {
            Log.Error("Speed request failed ");
            FailCurrentTest(AppResources.EnforcerFail, why,true);
        }
        /// <summary>
        /// Loads setup and calibration before subscribing to valve, flow and timeout events; Close
        /// removes the same three subscriptions. async void, so the page can show before the loads
        /// finish.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            StartButtonLabel = AppResources.Start;
            OverallResult = "";
            ResultColour = (Color)Application.Current.Resources["WGBlack"];
            // Clears a kill signal left pending by an earlier run, so it cannot end the next wait
            // at once.
            _killEvent.WaitOne(1);
            _calibration = await Compliance.Data.EnforcerCalibration.Load();
            _setup = await Compliance.Data.EnforcerSetup.Load();
            PingEnforcer.Instance.ValveStatus += Instance_ValveStatus;
            Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
            PingEnforcer.Instance.FlowStatus += Instance_FlowStatus;
            // Each check's step number is where the reply handlers start for it; every action
            // waits 10 seconds plus VacuumMeasureDelay, which covers the one- and two-second
            // delays and the vacuum wait that its step chain uses.
            if (Tests == null || CompletedTests == null)
            {
                Tests = new System.Collections.Generic.List<DiagnosticTest>();

                CompletedTests = new System.Collections.ObjectModel.ObservableCollection<CompletedTest>();

                CompletedTest ct = new CompletedTest() { Label = AppResources.ZeroFlowSensor, Status="" };
                CompletedTests.Add(ct);
                // Zero check: open fresh air (step 100), stop the pump (101), wait the vacuum
                // delay, read the current (102) and the vacuum (103), which must lie between the
                // zero limits.
                Tests.Add(new DiagnosticTest(() => {
                    SetCurrentTestStatus(string.Format(AppResources.OpeningValve, AppResources.FreshAir));
                    PingEnforcer.Instance.SwitchValve(PingEnforcer.VALVES.FreshAir, true);
                    WaitTestDone(10000 + _setup.VacuumMeasureDelay);
                },
                100, ct
                )) ;

                ct = new CompletedTest() { Label = AppResources.MeasureVacuum100, Status = "" };
                CompletedTests.Add(ct);
                // Full-speed check: current with fresh air open (200 to 201), then with all valves
                // closed (202 to 203), blocked vacuum (204), fresh air again (205), and a current
                // that must return near the open value (206).
                Tests.Add(new DiagnosticTest(() => {
                    SetPumpSpeed(_setup.HighPumpSpeed);
                    WaitTestDone(10000 + _setup.VacuumMeasureDelay);
                },
                200, ct
                )) ;
                ct = new CompletedTest() { Label = AppResources.MeasureVacuum50, Status = "" };
                CompletedTests.Add(ct);
                // The same chain at low speed (300 to 306). The pump stays at this speed for both
                // port checks, which compare against the values stored here.
                Tests.Add(new DiagnosticTest(() => {
                    SetPumpSpeed(_setup.LowPumpSpeed);
                    WaitTestDone(10000 + _setup.VacuumMeasureDelay);
                },
                300, ct
                )) ;
                ct = new CompletedTest() { Label = string.Format(AppResources.PortTest,1), Status = "" };
                CompletedTests.Add(ct);
                // Port 1 check (400 to 404): with the inlet open the current must match the
                // low-speed fresh-air current; with it closed the vacuum must match the low-speed
                // blocked vacuum.
                Tests.Add(new DiagnosticTest(() => {
                    SetCurrentTestStatus(string.Format(AppResources.OpeningValve, string.Format(AppResources.Portn, 1)));
                    PingEnforcer.Instance.SwitchValve(PingEnforcer.VALVES.Inlet1, true);
                    WaitTestDone(10000 + _setup.VacuumMeasureDelay);
                },
                400, ct
                )) ;
                ct = new CompletedTest() { Label = string.Format(AppResources.PortTest, 2), Status = "" };
                CompletedTests.Add(ct);
                // Port 2 check (500 to 504); on a pass, step 504 also reopens fresh air and
                // switches the pump off.
                Tests.Add(new DiagnosticTest(() => {
                    SetCurrentTestStatus(string.Format(AppResources.OpeningValve, string.Format(AppResources.Portn, 2)));
                    PingEnforcer.Instance.SwitchValve(PingEnforcer.VALVES.Inlet2, true);
                    WaitTestDone(10000 + _setup.VacuumMeasureDelay);
                },
                500, ct
                )) ;
                ct = new CompletedTest() { Label = AppResources.AlarmTest, Status = "" };
                CompletedTests.Add(ct);
                // Worked timing: the first tick at 1 s handles step 600, ticks at 2 to 5 s check
                // for a tag, and the tick at 6 s reaches 605 and fails the check as skipped. That
                // failure sets _result false, so a run without a device does not save calibration.
                // If a tag is found, the 20-second wait ends on a later pass or fail signal, or
                // times out.
                Tests.Add(new DiagnosticTest(() => {
                    SetCurrentTestStatus(AppResources.AlarmTest);
                    // Polls once a second. Step 600 switches the NFC coil to detect mode. Steps
                    // 601 to 604 look for a tag four times; when one is found the alarm test opens
                    // and step 610 is set so no more ticks act. Step 605 fails the check as
                    // skipped with no device. Returning false stops the timer.
                    Device.StartTimer(new TimeSpan(0, 0, 1), () => {
                        if (Running)
                        {
                            switch (_test_sequence)
                            {
                                case 600:
                                    _test_sequence++;
                                    PingEnforcer.Instance.SwitchCoil(NFCCoilOptions.Device);
                                    SetCurrentTestStatus(AppResources.WaitingForDevice);
                                    break;
                                case 601:
                                case 602:
                                case 603:
                                case 604:
                                    _test_sequence++;
                                    if (isTagPresent)
                                    {
                                        _AlarmTest.Open(null, this);
                                        _test_sequence = 610;
                                        return false;
                                    }
                                    break;
                                case 605:
                                    FailCurrentTest("Skipped", "No device", false);
                                    return false;
                            }
                        }
                        return true;
                    });
                    WaitTestDone(20000);
                },
                600, ct
                ));
            }
            // Start stays disabled until the last known status reports the unit available;
            // EnforcerStatusUpdate changes it later.
            CanRun = PingEnforcer.Instance.LastStatus.Available;
        }

        /// <summary>
        /// A missing ST25 communicator reads as no tag, so the alarm check counts down to Skipped.
        /// </summary>
        bool isTagPresent
        {
            get
            {
                NFCComms.IST25Communicator nfc = DependencyService.Get<NFCComms.IST25Communicator>(DependencyFetchTarget.GlobalInstance);
                if (nfc == null)
                {
                    Log.Debug("No ST25 communicator!!!");
                    return false;
                }
                return nfc.isPresent;
            }
        }

        /// <summary>
        /// Clears the texts on every row so a new run starts blank.
        /// </summary>
        void ResetTests()
        {
            foreach (var t in CompletedTests)
            {
                t.Status = "";
                t.Status2 = "";
                t.Result = "";
            }
        }
        /// <summary>
        /// Handles vacuum readings requested by RequestMeasureVacuum. A reading at any step without
        /// a case stops the run as failed.
        /// </summary>
        void Instance_FlowStatus(FlowSensors flows)
        {
            if (!Running)
            {
                return;
            }
            Log.Debug($"Flow status in sequence {_test_sequence} VAC: {flows.VACPressureSensorKPA:F1}");
            switch (_test_sequence)
            {
                case 103:
                    _calibration.ZeroVacuumKPA = flows.VACPressureSensorKPA;
                    CompletedTests[_test_index].VACPressure= flows.VACPressureSensorKPA;
                    // Both bounds are strict: with limits 0.5 and 2.0, a reading of exactly 2.0
                    // fails.
                    if (_calibration.ZeroVacuumKPA > _setup.MinimumZeroVacuumKPA && _calibration.ZeroVacuumKPA < _setup.MaximumZeroVacuumKPA)
                    {
                        PassCurrentTest(AppResources.OK, string.Format(AppResources.VacuumValue, _calibration.ZeroVacuumKPA.ToString("F1")), AppResources.PumpCurrent + " " + CompletedTests[_test_index].PumpCurrent);
                    }
                    else
                    {

                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.VacuumValue, _calibration.ZeroVacuumKPA.ToString("F1")), false, AppResources.PumpCurrent + " " + CompletedTests[_test_index].PumpCurrent);

                    }
                    break;

                case 204:
                    // The blocked vacuum must lie between the closed limits before fresh air is
                    // reopened for the recovery current at step 205/206.
                    _calibration.Blocked100VacuumKPA = flows.VACPressureSensorKPA;
                    CompletedTests[_test_index].VACPressure= flows.VACPressureSensorKPA;
                    if (_calibration.Blocked100VacuumKPA > _setup.MinimumClosedVacuumKPA && _calibration.Blocked100VacuumKPA < _setup.MaximumClosedVacuumKPA)
                    {
                        _test_sequence++;
                        SetCurrentTestStatus(string.Format(AppResources.OpeningValve, AppResources.FreshAir));
                        PingEnforcer.Instance.SwitchValve(PingEnforcer.VALVES.FreshAir, true);
                    }
                    else
                    {

                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.VacuumValue, _calibration.Blocked100VacuumKPA.ToString("F1")), false, string.Format(AppResources.PumpStallMessage, _calibration.Blocked100Current));

                    }
                    break;
                case 304:
                    // Stored without a range check; it becomes the vacuum reference for both port
                    // checks.
                    _calibration.Blocked50VacuumKPA = flows.VACPressureSensorKPA;
                    CompletedTests[_test_index].VACPressure= flows.VACPressureSensorKPA;
                    _test_sequence++;
                    SetCurrentTestStatus(string.Format(AppResources.OpeningValve, AppResources.FreshAir));
                    PingEnforcer.Instance.SwitchValve(PingEnforcer.VALVES.FreshAir, true);
                    break;
                case 404:
                    // Example: reference 40.0, VacuumLimitKPA 5, reading 46.0 gives a difference
                    // of 6.0 and fails, while 44.0 passes.
                    if (Math.Abs(_calibration.Blocked50VacuumKPA - flows.VACPressureSensorKPA) > _setup.VacuumLimitKPA)
                    {

                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.VacuumValue, flows.VACPressureSensorKPA.ToString("F1")), false, AppResources.PumpCurrent + " " + CompletedTests[_test_index].PumpCurrent);
                    }
                    else
                    {

                        PassCurrentTest(AppResources.OK, string.Format(AppResources.VacuumValue,flows.VACPressureSensorKPA.ToString("F1")), string.Format(AppResources.PumpStallMessage, _CompletedTests[_test_index].PumpCurrent));
                    }
                    break;
                case 504:
                    if (Math.Abs(_calibration.Blocked50VacuumKPA - flows.VACPressureSensorKPA) > _setup.VacuumLimitKPA)
                    {

                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.VacuumValue, flows.VACPressureSensorKPA.ToString("F1")), false, AppResources.PumpCurrent + " " + CompletedTests[_test_index].PumpCurrent);
                    }
                    else
                    {
                        // Reopening fresh air and stopping the pump come before the pass. Their
                        // valve and speed replies arrive at step 504 or, after the runner moves
                        // on, at 600, where both handlers ignore them.
                        PingEnforcer.Instance.SwitchValve(PingEnforcer.VALVES.FreshAir, true);
                        SetPumpSpeed(0, true);

                        PassCurrentTest(AppResources.OK, string.Format(AppResources.VacuumValue, flows.VACPressureSensorKPA.ToString("F1")), string.Format(AppResources.PumpStallMessage, _CompletedTests[_test_index].PumpCurrent));
                    }
                    break;
                default:

                    FailCurrentTest(AppResources.Fail, "Unexpected flow response: " + _test_sequence,true);
                    break;
            }

        }

        /// <summary>
        /// Every PumpSpeed reply, both for speed set-ups and for current read-backs, goes into the
        /// speed state machine.
        /// </summary>
        void Spd_MessageResponse(ICommsMessage m)
        {
            Instance_SpeedStatus(m as PumpSpeed);

        }

        /// <summary>
        /// Waits VacuumMeasureDelay milliseconds (one millisecond is 10,000 ticks, so 1500 ms is
        /// 15,000,000 ticks), then advances one step and reads the current. The timer fires once
        /// and does nothing if the run has stopped.
        /// </summary>
        void RequestMeasurePumpAndVacuum()
        {
            SetCurrentTestStatus(AppResources.WaitVacuum);
            Device.StartTimer(new TimeSpan(_setup.VacuumMeasureDelay * 10000L),  () =>{
                if (Running)
                {
                    _test_sequence++;
                    RequestPumpCurrent();
                }
                return false;                     
            });    
            
        }

        /// <summary>
        /// Advances the step before the request, so the flow reply is matched to the new step.
        /// </summary>
        void RequestMeasureVacuum()
        {
            _test_sequence++;
            SetCurrentTestStatus(AppResources.MeasuringVacuum);
            PingEnforcer.Instance.ReadFlowSensors();
        }
        /// <summary>
        /// Fixed two-second wait (20,000,000 ticks) before reading the current; as in the vacuum
        /// wait, the step advances only when the timer fires.
        /// </summary>
        void DelayRequestPumpSpeed()
        {
            SetCurrentTestStatus(AppResources.MeasuringPumpCurrent);
            Device.StartTimer(new TimeSpan(2000 * 10000), () =>{
                if (Running)
                {
                    _test_sequence++;
                    RequestPumpCurrent();
                }
                return false;                     
            });    
        }

        /// <summary>
        /// Replies ignored at 504 and 600 come from switching the pump off at the end of port 2;
        /// any other step without a case stops the run.
        /// </summary>
        void Instance_SpeedStatus(PumpSpeed speed)
        {
            if (!Running)
            {
                return;
            }
            Log.Debug($"Speed in sequence {_test_sequence} current: {speed.Current}");
            switch (_test_sequence)
            {
               
                case 101:
                    // After the stop command, the read-back must be under MaximumZeroSpeedVoltage
                    // before the zero vacuum is measured.
                    if (speed.Current < _setup.MaximumZeroSpeedVoltage)
                    {
                        RequestMeasurePumpAndVacuum();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, "Failed to stop pump",true);
                    }
                    break;
                case 102:
                    CompletedTests[_test_index].PumpCurrent = speed.Current;
                    RequestMeasureVacuum();
                    break;

                case 200:
                    // The reply to setting the speed only starts the delay; the reading that
                    // counts comes at step 201.
                    DelayRequestPumpSpeed();
                    break;
                case 201:
                    // Stored as int and kept as the open-valve reference for step 206.
                    _calibration.FreshAir100Current = (int)speed.Current;
                    if (_calibration.FreshAir100Current > _setup.MaximumOpen100PumpSpeedVolt)
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.PumpSpeedFailMessage, speed.Current),false);
                    }
                    else
                    {
                        SetCurrentTestStatus(AppResources.ClosingValves);
                        _test_sequence++;
                        PingEnforcer.Instance.CloseAllValves(false);
                    }

                    break;

                case 203:
                    // Stored both in the calibration and on the row, where step 204 shows it in
                    // the stall message if the vacuum fails.
                    _calibration.Blocked100Current = (int)speed.Current;
                    CompletedTests[_test_index].PumpCurrent = speed.Current;
                    if (speed.Current < _setup.MaximumStalled100PumpSpeedVolt)
                    {
                        RequestMeasureVacuum();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.PumpSpeedFailMessage, _calibration.Blocked100Current), false);
                    }

                    break;
                case 206:
                    CompletedTests[_test_index].PumpCurrent2 = speed.Current;
                    // After fresh air reopens, the current must come back within CurrentLimit of
                    // the open reading, showing the pump recovered.
                    if (Math.Abs(speed.Current - _calibration.FreshAir100Current) > _setup.CurrentLimit)
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.PumpSpeedFailMessage, speed.Current),false);
                    }
                    else
                    {
                        // The stall alarm is set halfway between open and blocked current: open 40
                        // and blocked 100 give 40 + 60 / 2 = 70.
                        _calibration.StallAlarm100 = _calibration.FreshAir100Current + (_calibration.Blocked100Current - _calibration.FreshAir100Current) / 2;
                        PassCurrentTest(AppResources.OK, string.Format(AppResources.VacuumValue, _calibration.Blocked100VacuumKPA.ToString("F1")), string.Format(AppResources.PumpStallMessage, _calibration.Blocked100Current));
                    }

                    break;


                case 300:
                    DelayRequestPumpSpeed();
                    break;
                case 301:
                    _test_sequence++;
                    // Recorded without a limit check; both port checks compare their open-inlet
                    // current with this value.
                    _calibration.FreshAir50Current = (int)speed.Current;
                    SetCurrentTestStatus(AppResources.ClosingValves);
                    PingEnforcer.Instance.CloseAllValves(false);


                    break;

                case 303:
                    _calibration.Blocked50Current = (int)speed.Current;
                    CompletedTests[_test_index].PumpCurrent = speed.Current;
                    if (speed.Current < _setup.MaximumStalled50PumpSpeedVolt)
                    {
                        RequestMeasureVacuum();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.PumpSpeedFailMessage, _calibration.Blocked50Current), false);
                    }

                    break;
                case 306:
                    CompletedTests[_test_index].PumpCurrent2 = speed.Current;
                    if (Math.Abs(speed.Current - _calibration.FreshAir50Current) > _setup.CurrentLimit)
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.PumpSpeedFailMessage, speed.Current),false);
                    }
                    else
                    {
                        // Same midpoint rule as step 206, using the low-speed currents.
                        _calibration.StallAlarm50 = _calibration.FreshAir50Current + (_calibration.Blocked50Current - _calibration.FreshAir50Current) / 2;
                        PassCurrentTest(AppResources.OK, string.Format(AppResources.VacuumValue, _calibration.Blocked50VacuumKPA.ToString("F1")), string.Format(AppResources.PumpStallMessage, _calibration.Blocked50Current));
                    }

                    break;
                case 401:
                    // With port 1 open the pump should draw about what it drew with fresh air at
                    // low speed.
                    if (Math.Abs(speed.Current - _calibration.FreshAir50Current) > _setup.CurrentLimit)
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.PumpSpeedFailMessage,speed.Current), false);
                    }
                    else
                    {
                        _test_sequence++;
                        SetCurrentTestStatus(AppResources.ClosingValves);
                        PingEnforcer.Instance.CloseAllValves(false);

                    }
                    break;
                case 403:
                    CompletedTests[_test_index].PumpCurrent = speed.Current;
                    RequestMeasureVacuum();
                    break;
                case 501:
                    // Step 500 goes straight to this reading, without the two-second delay used
                    // for port 1.
                    if (Math.Abs(speed.Current - _calibration.FreshAir50Current) > _setup.CurrentLimit)
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.PumpSpeedFailMessage, speed.Current),false);
                    }
                    else
                    {
                        _test_sequence++;
                        SetCurrentTestStatus(AppResources.ClosingValves);
                        PingEnforcer.Instance.CloseAllValves(false);

                    }
                    break;
                case 503:
                    CompletedTests[_test_index].PumpCurrent = speed.Current;
                    RequestMeasureVacuum();
                    break;
                // After the last port check and during the alarm check, replies are ignored rather
                // than treated as unexpected.
                case 504:
                case 600:
                    break;

                default:

                    FailCurrentTest(AppResources.Fail, "Unexpected speed response: " + _test_sequence,true);
                    break;
                    
            }
        }


        /// <summary>
        /// Any comms timeout during a run fails the current check and stops the run.
        /// </summary>
        void Instance_MessageTimeout(ICommsMessage m)
        {
            if (!Running)
            {
                return;
            }
            FailCurrentTest(AppResources.TimeoutOnly, "Message: " + (m as CommonComms.CommsMessage).Command,true);
        }


        /// <summary>
        /// Each open or close command is confirmed here before the chain moves on. A wrong valve
        /// state stops the run, because later readings would be meaningless.
        /// </summary>
        void Instance_ValveStatus(ValveState status)
        {
            if (!Running)
            {
                return;
            }
            Log.Debug($"Valve status in sequence {_test_sequence} status: {status}");
            switch (_test_sequence)
            {
                // Fresh air open: advance to 101 and stop the pump for the zero reading.
                case 100:
                    if (status.FreshAir)
                    {
                        _test_sequence++;
                        SetPumpSpeed(0);
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail,string.Format(AppResources.FailedToOpenValve, AppResources.FreshAirValve),true);
                    }
                    break;
                case 202:
                    // All inlets closed: wait for the vacuum to settle, then read the current at
                    // the next step.
                    if (status.AllInletsClosed)
                    {
                        RequestMeasurePumpAndVacuum();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, AppResources.FailedToCloseValves,true);
                    }
                    break;
                case 205:
                    if (status.FreshAir)
                    {
                        DelayRequestPumpSpeed();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.FailedToOpenValve, AppResources.FreshAirValve),true);
                    }
                    break;
                case 302:
                    if (status.AllInletsClosed)
                    {
                        RequestMeasurePumpAndVacuum();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, AppResources.FailedToCloseValves, true);
                    }
                    break;
                case 305:
                    if (status.FreshAir)
                    {
                        DelayRequestPumpSpeed();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.FailedToOpenValve, AppResources.FreshAirValve), true);
                    }
                    break;
                case 400:
                    if (status.Inlet1)
                    {
                        DelayRequestPumpSpeed();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.FailedToOpenValve, string.Format(AppResources.Portn, 1)), true);
                    }
                    break;
                case 402:
                    if (status.AllInletsClosed)
                    {
                        RequestMeasurePumpAndVacuum();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, AppResources.FailedToCloseValves, true);
                    }
                    break;
                case 500:
                    if (status.Inlet2)
                    {
                        _test_sequence++;
                        RequestPumpCurrent();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, string.Format(AppResources.FailedToOpenValve, string.Format(AppResources.Portn, 2)), true);
                    }
                    break;
                case 502:
                    if (status.AllInletsClosed)
                    {
                        RequestMeasurePumpAndVacuum();
                    }
                    else
                    {
                        FailCurrentTest(AppResources.Fail, AppResources.FailedToCloseValves, true);
                    }
                    break;
                case 504:
                case 600:
                    break;
                default:

                    FailCurrentTest(AppResources.Fail, "Unexpected valve response: "+_test_sequence,true);
                    break;
                       
            }
        }

        /// <summary>
        /// Unsubscribes and clears the pump-block inhibit. Setting the kill event releases a runner
        /// that is blocked in WaitTestDone, which then reports Aborted.
        /// </summary>
        public override void Close()
        {
            // Set before the kill signal so a runner waiting in WaitTestDone records Aborted.
            _aborted = true;
            PingEnforcer.Instance.ValveStatus -= Instance_ValveStatus;
            Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            PingEnforcer.Instance.FlowStatus -= Instance_FlowStatus;
            FaultMonitor.Instance.InhibitPumpBlockTest = false;
            CanRun = false;
            // Makes every handler and timer ignore late replies and ends the runner loop.
            Running = false;
            _killEvent.Set();
            base.Close();
        }

        /// <summary>
        /// Losing the unit stops the run as failed.
        /// </summary>
        public void EnforcerStatusUpdate(EnforcerSystemStatus s)
        {
            // While a run is active, this only changes CanRun when the unit is available.
            if (s.Available)
            {
                CanRun = true;
            }
            else
            {
                CanRun = false;
                // _aborted stays false, so WaitTestDone does not mark the row; the runner leaves
                // its loop and reports FailServiceNeeded.
                _result = false;
                Running = false;
                _killEvent.Set();
            }
        }

        /// <summary>
        /// Called by the runner after each check; past the last check it stops the run with
        /// _test_index equal to Tests.Count, which the pass test at the end requires.
        /// </summary>
        void NextTest()
        {


            _test_index++;
            if (_test_index >= Tests.Count)
            {
                StopRun();
            }
            else
            {
                _test_sequence = Tests[_test_index].Sequence;
            }
        }

        /// <summary>
        /// May run more than once per run (after a stopping failure and again when the runner
        /// ends); each call sets _killEvent again, which is why StartRun and Open clear it.
        /// </summary>
        void StopRun()
        {
            Running = false;
            PingEnforcer.Instance.SwitchOffValvesAndPump(false);
            FaultMonitor.Instance.InhibitPumpBlockTest = false;
            _killEvent.Set();

        }
        /// <summary>
        /// Fault monitoring of pump blockage is inhibited for the run, since the checks block the
        /// pump on purpose; StopRun and Close clear the inhibit.
        /// </summary>
        void StartRun()
        {
            FaultMonitor.Instance.InhibitPumpBlockTest = true;
            _test_index = 0;
            _test_sequence = Tests[_test_index].Sequence;
            _result = true;
            _aborted = false;
            OverallResult = "";
            ResultColour = (Color)Application.Current.Resources["WGBlack"];
            ResetTests();
            // Clears kill and next signals left by a previous run before Running is set.
            _killEvent.WaitOne(1);
            _nextEvent.WaitOne(1);
            Running = true;
            // Runner on a worker thread. Execute is given the action built in Open, and each
            // action ends in WaitTestDone, so a pass, a non-stopping fail, a stop or a timeout
            // moves the loop on or ends it.
            System.Threading.Tasks.Task.Run(
                async () => {
                    while (Running && _test_index < Tests.Count)
                    {
                        Tests[_test_index].Execute(null);
                        // After a stop or kill, Running is false, so the index is not advanced and
                        // the failed row stays current.
                        if (Running)
                        {
                            NextTest();
                        }
                    }
                    StopRun();
                    // Outcome order: an abort wins; a pass needs _result still true and every
                    // check run; anything else, including a lost unit or a stopping failure, is
                    // FailServiceNeeded.
                    if (_aborted)
                    {
                        OverallResult = AppResources.Aborted;
                    }
                    else  if (_result && _test_index >= Tests.Count)
                    {
                        OverallResult = AppResources.Pass;
                        ResultColour = Color.Green;
                        _calibration.ID = 0;
                        _calibration.Timestamp = DateTime.UtcNow;
                        // Only here is the calibration gathered by the handlers written out.
                        await _calibration.Save();
                    }
                    else
                    {
                        OverallResult = AppResources.FailServiceNeeded;
                        ResultColour = Color.Red;
                    }
                });

        }

        bool _CanRun;
        /// <summary>
        /// Set from the runner, status callbacks and Close; the command refresh is marshalled to
        /// the main thread.
        /// </summary>
        public bool CanRun {
            get {
                return _CanRun;
            }
            set {
                if (SetProperty(ref _CanRun, value))
                {
                    Device.BeginInvokeOnMainThread(() =>

                    {
                        Start.ChangeCanExecute();
                    });

                }
            }
        }


        bool _Running;
        /// <summary>
        /// Setting it also flips the Start button label between Start and Abort.
        /// </summary>
        public bool Running {
            get {
                return _Running;
            }
            set {
                if (SetProperty(ref _Running, value))
                {
                    if (_Running)
                    {
                        StartButtonLabel = AppResources.Abort;
                    }
                    else
                    {
                        StartButtonLabel = AppResources.Start;
                    }
                }
            }
        }
        string _StartButtonLabel;
        public string StartButtonLabel {
            get
            {
                return _StartButtonLabel;
            }
            set
            {
                SetProperty(ref _StartButtonLabel, value);
            }
        }


        System.Collections.ObjectModel.ObservableCollection<CompletedTest> _CompletedTests;
        /// <summary>
        /// One row per check, in the same order as Tests; rows hold the status, result, colours and
        /// measured values.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<CompletedTest> CompletedTests {
            get {
                return _CompletedTests;
            }
            set {
                SetProperty(ref _CompletedTests, value);
            }
        }
        string _OverallResult;
        /// <summary>
        /// Empty until a run ends, then Aborted, Pass or FailServiceNeeded.
        /// </summary>
        public string OverallResult {
            get {
                return _OverallResult;
            }
            set {
                SetProperty(ref _OverallResult, value);
            }
        }


        Color _ResultColour;
        /// <summary>
        /// Reset to the WGBlack resource on Open and StartRun; green on pass, red on failure.
        /// </summary>
        public Color ResultColour {
            get {
                return _ResultColour;
            }
            set {
                SetProperty(ref _ResultColour, value);
            }
        }

      
    }

}
