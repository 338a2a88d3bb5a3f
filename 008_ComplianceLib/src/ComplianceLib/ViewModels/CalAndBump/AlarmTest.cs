/*
 * Runs the alarm test page for an enforcer. Once the device is detected, an NFC run sends an
 * alarm-on command and the enforcer's alarm monitor measures lights, vibration and buzzer. A
 * second NFC run then sends alarm-off, and the page moves on to gas bottle confirmation.
 * AlarmState decides which command the next NFC run sends; it flips from true to false when the
 * monitor reports it has stopped. _isOpen gates every delayed step, and when OnDiagnostic is set
 * before Open, results go to an IDiagnostic passed as page data instead of changing page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Compliance;
using Compliance.Data;
using Compliance.ViewModels;
using Language.ResX;
using Xamarin.Forms;
using UIBits;

using USBComms;

using ComplianceInterfaces;
using ComplianceDebug;

using ComplianceLib.ViewModels.Enforcer;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class AlarmTest : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Threshold settings, loaded each time the monitor finishes; they turn the raw alarm
        /// measurements into pass or fail.
        /// </summary>
        EnforcerSetup _setup;

        /// <summary>
        /// Set in Open and cleared in Close; timers and callbacks check it so they do nothing once
        /// the page has been left.
        /// </summary>
        bool _isOpen = false;
        /// <summary>
        /// Only set when OnDiagnostic is true during Open; the status helpers report nothing while
        /// it is null.
        /// </summary>
        IDiagnostic _diagnostic = null;

        public AlarmTest()
        {
            Title = AppResources.AlarmTest;

            // Normal page flow by default; a caller must set this to true after construction and
            // before Open to get diagnostic mode.
            OnDiagnostic = false;

            Exit = new Command(() => { LoadHomeView(true); });
            Back = new Command(() => { LoadHomeView(false); });
            // Manual start, used when the device was not detected on open or an attempt failed,
            // since each failure path shows the tap button again.
            TapForNFC = new Command(() => { StartAlarmTest(); });

        }

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            // Non-enforcer builds neither keep a diagnostic host nor watch the lid, and
            // IsDevicepresent returns false for them, so they always wait for a tap.
            if (ComplianceData.Globals.IsEnforcer)
            {
                // In diagnostic mode the page data is cast to IDiagnostic, so it must be one;
                // otherwise the page listens for lid changes so that opening the lid returns home.
                if (OnDiagnostic)
                    _diagnostic = (IDiagnostic)page_data;
                else
                    PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
            }

            _isOpen = true;

            ShowResults = false;
            // True means the first NFC run switches the alarms on.
            AlarmState = true;
            Prompt = AppResources.AlarmTestPrompt;
            Prompt2 = "";


            // An empty property name raises change notification for every bound property at once.
            OnPropertyChanged(string.Empty);

            if (IsDevicepresent())
            {
                ShowTap = false;
                // Waits one second before starting; the _isOpen check drops the start if the page
                // closed meanwhile, and returning false makes the timer fire only once.
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                {
                    if (_isOpen)
                        StartAlarmTest();
                    return false;
                });
            }
            else
                ShowTap = true;

        }

        public bool OnDiagnostic { get; set; }

        void SkipAlarmTest()
        {
            Prompt = "Alarm test skipped";
            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 5), () =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>(), null);
                return false;
            });
        }

        NFCUI.Helper _tagHelper;

        /// <summary>
        /// A fresh helper is made for each attempt, and its TagArrived handler decides whether to
        /// continue; 10000 is the wait value given to WaitForTag.
        /// </summary>
        void StartAlarmTest()
        {
            _tagHelper = new NFCUI.Helper();
            _tagHelper.TagArrived += _tagHelper_TagArrived;
            _tagHelper.WaitForTag(10000);
        }

        void _tagHelper_TagArrived(bool arrived)
        {
            if (arrived)
            {
                DiagnosticStatus(AppResources.AlarmTestPrompt, "");
                // The monitor is subscribed and started before the NFC run that switches the
                // alarms on, so it is already watching when they sound.
                PingEnforcer.Instance.AlarmMonitorUpdate += Instance_AlarmMonitorUpdate;
                PingEnforcer.Instance.StartAlarmMonitor();
                NFC.StartNFC();
            }
            else
            {
                // A missing tag fails the diagnostic step, alerts the user and shows the tap
                // button so the test can be retried.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    FailDiagnostic(AppResources.Fail, AppResources.DeviceCommunicationFailed, "");
                    Compliance.Popups.UserAlerts.AlertUserWait("Communication with device failed to complete");
                    ShowTap = true;
                });
            }
        }
        public override void Close()
        {
            _isOpen = false;

            // Only enforcer builds can have subscribed in Open; removing the handler ends lid
            // monitoring for this page.
            if (ComplianceData.Globals.IsEnforcer)
                PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;

            base.Close();
        }


        /// <summary>
        /// True only on an enforcer whose last reported sensor state has the lid flag set; in every
        /// other case the user has to tap.
        /// </summary>
        bool IsDevicepresent()
        {
            if (ComplianceData.Globals.IsEnforcer)
            {
                DependencyService.Get<NFCComms.IST25Communicator>();
                if (PingEnforcer.Instance.SensorState.State.Lid)
                    return true;
            }
            return false;
        }

        bool _AlarmState;

        public bool AlarmState
        {
            get { return _AlarmState; }
            set { SetProperty<bool>(ref _AlarmState, value); }
        }

        bool _ShowTap;

        public bool ShowTap
        {
            get { return _ShowTap; }
            set { SetProperty<bool>(ref _ShowTap, value); }
        }

        string _Prompt;

        public string Prompt
        {
            get { return _Prompt; }
            set { SetProperty<string>(ref _Prompt, value); }
        }

        string _Prompt2;

        public string Prompt2
        {
            get { return _Prompt2; }
            set { SetProperty<string>(ref _Prompt2, value); }
        }

        int _count_responses = 0;
        int _expected_responses = 0;

        /// <summary>
        /// Builds the single command for each NFC run. The counters are reset first so replies from
        /// an earlier run cannot make this run look complete.
        /// </summary>
        public override List<ComplianceInterfaces.ICommsMessage> PrepareNFCMessages()
        {
            List<ComplianceInterfaces.ICommsMessage> commandsToSend = base.PrepareNFCMessages();

            _count_responses = 0;
            _expected_responses = 0;

            // After Close no command is added and the expected count stays 0.
            if (_isOpen)
            {
                Log.Debug("Prepare AlarmTest: " + AlarmState.ToString());
                //turn the alarms on or off
                CommonComms.AlarmTest at = new CommonComms.AlarmTest() { State = AlarmState, Mode = 6 };
                at.MessageResponse += At_MessageResponse;
                at.Sending = true;
                commandsToSend.Add(at);
                _expected_responses++;
            }

            return commandsToSend;
        }

        /// <summary>
        /// Counts one reply and detaches itself so the same message object is never counted twice.
        /// </summary>
        void At_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= At_MessageResponse;
            _count_responses++;
        }

        /// <summary>
        /// Status, fail and pass reports go only to the diagnostic host, marshalled to the main
        /// thread; outside diagnostic mode or with no host they do nothing.
        /// </summary>
        void DiagnosticStatus(string st1, string st2)
        {
            if (OnDiagnostic)
            {
                if (_diagnostic != null)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        _diagnostic.SetCurrentTestStatus(st1, st2);
                    });
                }
                return;
            }
        }

        void FailDiagnostic(string st1, string st2, string st3 = "")
        {
            if (OnDiagnostic)
            {
                if (_diagnostic != null)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        _diagnostic.FailCurrentTest(st1, st2, false, st3);
                    });
                }
                return;
            }
        }

        void PassDiagnostic(string st1, string st2, string st3 = "")
        {
            if (OnDiagnostic)
            {
                if (_diagnostic != null)
                {
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                    {
                        _diagnostic.PassCurrentTest(st1, st2, st3);
                    });
                }
                return;
            }
        }

        public override void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            // Returns without calling the base method once the page has closed.
            if (_isOpen == false)
                return;

            // Success means every command added in PrepareNFCMessages received a reply.
            if (_count_responses >= _expected_responses)
            {
                // Only the alarm-off run moves on; after the alarm-on run the page waits for the
                // monitor, and diagnostic mode stays on this page.
                if (AlarmState == false)
                {
                    if (OnDiagnostic)
                        return;
                    // Three second delay so the user can read the result; the page only changes if
                    // it is still open.
                    Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 3), () => { if (_isOpen) _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>(), null); return false; });
                }
            }
            else
            {
                // Both failure shapes fail the diagnostic step and show the tap button; a fail
                // message gets the NFC fail popup, no message gets a general alert.
                if (failMessage != null)
                {
                    FailDiagnostic(AppResources.Fail, AppResources.DeviceCommunicationFailed, "");
                    Popups.NFCFailPopup.Show(failMessage);
                    ShowTap = true;
                }
                else
                {
                    FailDiagnostic(AppResources.Fail, AppResources.DeviceCommunicationFailed, "");
                    Compliance.Popups.UserAlerts.AlertUserWait("Communication with device failed to complete");
                    ShowTap = true;
                }
            }

            base.NFCClosed(failMessage);
        }

        bool _VisibleAlarmCheck;

        public bool VisibleAlarmCheck
        {
            get { return _VisibleAlarmCheck; }
            set { SetProperty<bool>(ref _VisibleAlarmCheck, value); }
        }


        bool _AudioAlarmCheck;

        public bool AudioAlarmCheck
        {
            get { return _AudioAlarmCheck; }
            set { SetProperty<bool>(ref _AudioAlarmCheck, value); }
        }


        bool _VibrationAlarmCheck;

        public bool VibrationAlarmCheck
        {
            get { return _VibrationAlarmCheck; }
            set { SetProperty<bool>(ref _VibrationAlarmCheck, value); }
        }

        bool _ShowResults;

        public bool ShowResults
        {
            get { return _ShowResults; }
            set { SetProperty<bool>(ref _ShowResults, value); }
        }


        /// <summary>
        /// Called by the enforcer alarm monitor. Each report with running true schedules a stop
        /// four seconds later and returns. The report with running false carries the measurements
        /// and is handled once, because the handler detaches itself.
        /// </summary>
        async void Instance_AlarmMonitorUpdate(bool running, USBComms.Comms.EndAlarmTest response)
        {
            if (running)
            {
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 4), () => { PingEnforcer.Instance.StopAlarmMonitor(); return false; });
                return;
            }
            // From here the next NFC run sends the alarm-off command.
            AlarmState = false;
            PingEnforcer.Instance.AlarmMonitorUpdate -= Instance_AlarmMonitorUpdate;

            StringBuilder sb = new StringBuilder();

            if (response.Valid)
            {
                _setup = await EnforcerSetup.Load();

                // Each check passes when its measurement reaches its threshold, for example 5
                // light pulses against a minimum of 3 passes while 2 against 3 fails.
                response.LightsOK = response.LightPulseCount >= _setup.MinimumLightPulses;
                response.VibratorOK = response.PeakAmplitude0 >= _setup.MinimumFreq0Amplitude;
                response.BuzzerOK = response.PeakAmplitude1 >= _setup.MinimumFreq1Amplitude;

                VisibleAlarmCheck = response.LightsOK;
                VibrationAlarmCheck = response.VibratorOK;
                AudioAlarmCheck = response.BuzzerOK;
                ShowResults = true;

                // Failure text lists the buzzer first, then the lights on a new line; the
                // vibration check adds no line.
                if (response.BuzzerOK == false)
                    sb.Append(AppResources.BuzzerFailed);

                if (response.LightsOK == false)
                {
                    if (sb.Length > 0) sb.Append(Environment.NewLine);
                    sb.Append(AppResources.LightsFailed);
                }
            }
            else
            {
                // An invalid response marks all three checks failed but still shows the results.
                VisibleAlarmCheck = false;
                VibrationAlarmCheck = false;
                AudioAlarmCheck = false;
                ShowResults = true;
            }

            // Results are copied into the current gas test so later steps keep them after this
            // page closes.
            CommonDevice.Globals.CurrentGasTest.AudioAlarmCheck = AudioAlarmCheck;
            CommonDevice.Globals.CurrentGasTest.VibratorAlarmCheck = VibrationAlarmCheck;
            CommonDevice.Globals.CurrentGasTest.VisibleAlarmCheck = VisibleAlarmCheck;
            


            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
            {
                // Pass or fail depends only on the visible and audio checks; a failed vibration
                // check is shown and stored but does not fail the test.
                if (VisibleAlarmCheck == false || AudioAlarmCheck == false)
                {
                    Prompt = AppResources.AlarmTestFailed;
                    if (response.Valid == false)
                    {
                        Prompt2 = AppResources.EnforcerFail;
                        FailDiagnostic(AppResources.Fail, AppResources.EnforcerFail, "");
                    }
                    else
                    {
                        Prompt2 = AppResources.ServiceTheDevice;
                        // Newlines become commas for the diagnostic, so with both failures it gets
                        // the buzzer text, a comma, then the lights text.
                        FailDiagnostic(AppResources.Fail, sb.ToString().Replace(Environment.NewLine, ","), "");
                    }
                }
                else
                {
                    Prompt = AppResources.AlarmTestOK;
                    Prompt2 = "";
                    PassDiagnostic(AppResources.Pass, "", "");
                }

                // Starts the second NFC run, which sends AlarmState false and switches the alarms
                // off; diagnostic mode and a closed page skip it.
                if (_isOpen && OnDiagnostic == false)
                    NFC.StartNFC();

            });
        }

        void Instance_EnforcerSensorUpdate(USBComms.EnforcerSensorStatus s)
        {
            // Opening the lid during the test abandons it and returns home on the main thread.
            if (s.State.Lid == false)
            {
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                {
                    LoadHomeView(true);
                }); 
            }
        }

    }
}
