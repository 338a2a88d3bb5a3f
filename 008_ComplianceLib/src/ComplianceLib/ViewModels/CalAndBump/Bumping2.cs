/*
 * Runs the on-screen stage of a gas bump test or calibration, keeping all test progress in
 * Globals.CurrentGasTest and exposing prompts, labels and visibility flags to the view. In a
 * manual calibration the buttons move forward (NextStep) or back (BackStep) through the FreshAir,
 * Zero and Span steps, following the test's channel maps. For enforcer or bump tests, the done
 * button or an auto-finish timer starts an NFC read instead. PrepareNFCMessages queues device type
 * and serial reads, and the response handlers chain a CalControl2 status read and, once finished,
 * further reads and an end message, counting expected against received replies. NFCClosed compares
 * those counts to pick a wrong-device alert, a failure popup, the next bottle, or a result or
 * failure page. The isOpen flag is shared by the timers and the lid handler so they stop acting
 * once the page is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.Popups;
using ComplianceInterfaces;
using ComplianceDebug;
using ComplianceLib.Views.CalAndBump;
using ComplianceData;
using CommonComms;
using USBComms;
using CommonDevice;
using ComplianceCloud;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.CalAndBump
{
    /// <summary>
    /// View model for a running bump test or calibration step; the test state lives in
    /// Globals.CurrentGasTest, so this class keeps only NFC exchange bookkeeping, progress values
    /// and the isOpen flag.
    /// </summary>
    public class Bumping2: BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Lets the user skip the zero step of a manual calibration; the command does nothing for
        /// enforcer or bump tests.
        /// </summary>
        public Command SkipZero { get; set; }
        /// <summary>
        /// For enforcer or bump tests this starts an NFC read so the device reports its own result;
        /// otherwise the step is advanced locally through NextStep.
        /// </summary>
        public Command BumpDone { get; set; }

        public Bumping2()
        {
            Title = Language.ResX.AppResources.BumpTest;

            // Exit aborts the calibration and loads the home view once the abort completes; the
            // first callback passed to AbortCalibration is left empty.
            Exit = new Command(() =>
            {
                AbortCalHelper abortHeler = new AbortCalHelper();
                abortHeler.AbortCalibration(() => { }, ()=> LoadHomeView());
            });

            // On an enforcer the calibration is aborted and home is loaded, and BackStep still
            // runs afterwards; whether the command can execute comes from CanBack.
            Back = new Command(() =>
            {
                if (Globals.IsEnforcer)
                {               
                    AbortCalHelper abortHelper = new AbortCalHelper();
                    abortHelper.AbortCalibration(()=> { }, ()=> LoadHomeView());
                }

                BackStep();
            }, () => CanBack);

            SkipZero = new Command(() =>
            {
                if (!Globals.CurrentGasTest.IsEnforcer && !Globals.CurrentGasTest.IsBump)
                {
                    // The skip flag is recorded before NextStep, which then marks the zero step
                    // done and moves to a span step or finishes.
                    Globals.CurrentGasTest.ManualSkipZero = true;
                    NextStep();
                }
            });

            BumpDone = new Command(() =>
            {
                if (Globals.CurrentGasTest.IsEnforcer || Globals.CurrentGasTest.IsBump)
                {
                    NFC.StartNFC();
                } else
                {
                    NextStep();
                }
            }, () => true);
        }

        /// <summary>
        /// Back is always allowed on an enforcer, in a bump test and at FreshAir; at Zero or Span1
        /// it is allowed only when an earlier step exists to return to. Example: at Span1 with
        /// ZeroMap 0 and FreshAirMap 3 the result is true. Span2 and any other step fall to default
        /// and give false.
        /// </summary>
        public bool CanBack
        {
            get
            {
                if(Globals.IsEnforcer) return true;

                if (Globals.CurrentGasTest.IsBump) return true;

                switch (Globals.CurrentGasTest.CalStep)
                {
                    case CalSteps.FreshAir:
                        return true;
                    case CalSteps.Zero:
                        // A nonzero FreshAirMap means a fresh-air step exists before zero to go
                        // back to.
                        if (Globals.CurrentGasTest.FreshAirMap != 0) return true;
                        break;
                    case CalSteps.Span1:
                        if (Globals.CurrentGasTest.ZeroMap != 0) return true;
                        if (Globals.CurrentGasTest.FreshAirMap != 0) return true;
                        break;

                    default:
                        return false;
                }

                return false;
            }
        }

        /// <summary>
        /// In a bump test, or at the first step (FreshAir), going back means aborting and reloading
        /// the GasTest page. Otherwise the step becomes the nearest earlier step whose map is
        /// nonzero, the bindings are refreshed and the step timer restarted. If no earlier step
        /// qualifies, nothing changes.
        /// </summary>
        void BackStep()
        {
            if (Globals.CurrentGasTest.IsBump)
            {
                AbortCalHelper abortHelper = new AbortCalHelper();
                abortHelper.AbortCalibration(()=> { }, ()=> _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasTest>()));
                return;
            } 

            switch (Globals.CurrentGasTest.CalStep)
            {
                case CalSteps.FreshAir:
                    AbortCalHelper abortHeler = new AbortCalHelper();
                    abortHeler.AbortCalibration(()=> { }, ()=> _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasTest>()));
                    break ;
                case CalSteps.Zero:
                    if (Globals.CurrentGasTest.FreshAirMap != 0)
                    {
                        // Clearing the skip flag undoes an earlier skip-zero, so returning to
                        // fresh air starts that part of the sequence fresh.
                        Globals.CurrentGasTest.ManualSkipZero = false;
                        Globals.CurrentGasTest.CalStep = CalSteps.FreshAir;
                        // An empty property name signals that every property changed, which
                        // refreshes the computed Prompt, Prompt2, ButtonLabel and visibility
                        // properties for the new step.
                        OnPropertyChanged(string.Empty);
                        StartStepTimer();
                    }
                    break;
                case CalSteps.Span1:
                    // Zero is tried before fresh air because it is the step immediately before
                    // Span1.
                    if (Globals.CurrentGasTest.ZeroMap != 0)
                    {
                        Globals.CurrentGasTest.CalStep = CalSteps.Zero;
                        OnPropertyChanged(string.Empty);
                        StartStepTimer();
                    }
                    else if (Globals.CurrentGasTest.FreshAirMap != 0)
                    {
                        Globals.CurrentGasTest.CalStep = CalSteps.FreshAir;
                        OnPropertyChanged(string.Empty);
                        StartStepTimer();
                    }
                    break;
            }
            // CanBack depends on the step just changed, so the command must re-query it.
            Back.ChangeCanExecute();
        }

        /// <summary>
        /// Marks the current calibration step done, then moves to the next step whose map is
        /// nonzero in the order FreshAir, Zero, Span1, or finishes when none remains. Example: at
        /// FreshAir with ZeroMap 0 and SpanMap 1 it jumps straight to Span1. Bump tests are not
        /// advanced here, only the Back state is refreshed.
        /// </summary>
        void NextStep()
        {
            if (!Globals.CurrentGasTest.IsBump)
            {
                switch (Globals.CurrentGasTest.CalStep)
                {
                    case CalSteps.FreshAir:
                        Globals.CurrentGasTest.DoneFreshAirCal = true;
                        if (Globals.CurrentGasTest.ZeroMap != 0)
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Zero;
                            OnPropertyChanged(string.Empty);
                            StartStepTimer();
                        }
                        else if (Globals.CurrentGasTest.SpanMap != 0)
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Span1;
                            OnPropertyChanged(string.Empty);
                            StartStepTimer();
                        }
                        else
                        {
                            FinishBumping();
                        }
                        break;
                    case CalSteps.Zero:
                        Globals.CurrentGasTest.DoneZeroCal = true;
                        if (Globals.CurrentGasTest.SpanMap != 0)
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Span1;
                            OnPropertyChanged(string.Empty);
                            StartStepTimer();
                        }
                        else
                        {
                            FinishBumping();
                        }
                        break;
                    case CalSteps.Span1:
                        // Span steps are the last in the sequence, so finishing follows directly.
                        Globals.CurrentGasTest.DoneSpan1Cal = true;
                        FinishBumping();
                        break;
                    case CalSteps.Span2:
                        Globals.CurrentGasTest.DoneSpan2Cal = true;
                        FinishBumping();
                        break;
                }
            } 
            Back.ChangeCanExecute();
        }

        void StartStepTimer()
        {                   
        }

        /// <summary>
        /// Calibrations (not bumps) go to the result page, and enforcer tests also report the
        /// unit's compliance status to the cloud.
        /// </summary>
        void FinishBumping()
        {
            if (!Globals.CurrentGasTest.IsBump) _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalResult>(), new CalResult2());

            if(Globals.CurrentGasTest.IsEnforcer)
            {
                updateComplianceStatus();
            }
        }

        /// <summary>
        /// Runs only when a config exists with cloud use enabled; builds a ping from the device's
        /// Snapshot0 message and the app config and sends it without reading the reply.
        /// </summary>
        private void updateComplianceStatus()
        {
            if (ComplianceData.Globals.Config != null && ComplianceData.Globals.Config.UseCloud)
            {
                Snapshot0 ss = CommonDevice.DeviceIdentification.GetDeviceMessage<Snapshot0>(CommonDevice.Globals.CurrentDevice);

                // InAlarm is true when the bit with value 32 in the compliance word is clear, and
                // InCompliance only when all 32 bits are set; UnitUID is left empty.
                UnitPingData data = new UnitPingData
                {
                    DeviceType = Globals.CurrentDevice.DeviceType,
                    DeviceModel = Globals.CurrentDevice.DeviceModel,
                    InAlarm = (ss.Compliance.Compliance & 32u) == 0,
                    UnitUID = "",
                    InCompliance = (ss.Compliance.Compliance == 0xFFFFFFFF),
                    ReaderUID = ComplianceData.Globals.Config.DeviceUID,
                    SerialNumber = Globals.CurrentDevice.SerialNumber,
                    User = ss.UserID.Setting
                };

                data.AddHash();

                ComplianceCloud.Communicator comms = new ComplianceCloud.Communicator();

                try
                {
                    // The returned task is not awaited, so the catch sees only exceptions thrown
                    // synchronously by SendAsync; anything that fails later stays inside the task.
                    System.Threading.Tasks.Task<UnitPingResponse> apiResponse = comms.SendAsync<UnitPingResponse>("/Units/PingUnit", data);
                    // ignore response
                }
                catch (Exception)
                {
                    // continue
                }
            }
        }

        /// <summary>
        /// True from Open until Close, a lid-open update or the last bottle finishing; the progress
        /// and auto-finish timers check it so they stop acting once the page is no longer in use.
        /// </summary>
        private bool isOpen { get; set; }

        /// <summary>
        /// isOpen is set before base.Open, any earlier skip-zero is reset, and the title is picked
        /// from the test kind. Enforcer tests hide Back, Exit and the done button, start the
        /// auto-finish timer and listen for lid updates. Manual calibrations start the step timer
        /// instead.
        /// </summary>
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            isOpen = true;
            ProgressVisible = false;
            Globals.CurrentGasTest.ManualSkipZero = false;

            base.Open(pageContainer, page_data);

            if (Globals.CurrentGasTest.IsBump)
            {
                Title = Language.ResX.AppResources.BumpTest;
            }
            else if (Globals.CurrentGasTest.IsFactory)
            {
                Title = Language.ResX.AppResources.FactoryCalibration;
            }
            else
            {
                Title = Language.ResX.AppResources.Calibration;
            }

            ShowBumpDone = !Globals.CurrentGasTest.IsEnforcer;
            ShowBackAndExit = !Globals.CurrentGasTest.IsEnforcer;
            ShowTitleOnly = Globals.CurrentGasTest.IsEnforcer;
            // Refreshes all bindings at once so the new title, flags and step-dependent labels
            // appear together.
            OnPropertyChanged(string.Empty);

            if (Globals.CurrentGasTest.IsEnforcer)
            {
                // A delay of 0 asks AutoCheckFinish to work out the test duration itself and run
                // the progress bar.
                AutoCheckFinish(0);
                PingEnforcer.Instance.EnforcerSensorUpdate += PingEnforcer_EnforcerSensorUpdate;
            }
            else
            {
                if(!Globals.CurrentGasTest.IsBump)  StartStepTimer();
            }
        }

        /// <summary>
        /// Clearing isOpen stops pending timers from acting, and the lid subscription made in Open
        /// for enforcer tests is removed.
        /// </summary>
        public override void Close()
        {
            isOpen = false;
            base.Close();
            if (Globals.CurrentGasTest.IsEnforcer)
            {
                PingEnforcer.Instance.EnforcerSensorUpdate -= PingEnforcer_EnforcerSensorUpdate;
            }
        }

        /// <summary>
        /// Acts only while open and when the lid state is false. isOpen is cleared first so a
        /// repeated update does nothing, then the valves and pump are switched off. The home view
        /// is loaded through the main thread, where page changes have to run.
        /// </summary>
        private void PingEnforcer_EnforcerSensorUpdate(EnforcerSensorStatus s)
        {
            if(!s.State.Lid && isOpen)
            {
               isOpen = false;
               PingEnforcer.Instance.SwitchOffValvesAndPump();

               Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
               {
                   LoadHomeView();
               });
            }
        }

        /// <summary>
        /// Schedules a one-shot completion check after delay seconds; when it fires while open,
        /// enforcer and bump tests start an NFC read and others call NextStep. With delay 0 the
        /// duration comes from the last recorded CalControl2, or the device's BumpConfig maximum
        /// time if none exists, or else 60 seconds, and a progress bar is started.
        /// </summary>
        void AutoCheckFinish(int delay)
        {
            if (delay == 0)
            {
                delay = 60; // default

                CalControl2 bump = Globals.CurrentGasTest.CalControl2Starts.LastOrDefault();

                if (bump == null)
                {
                    BumpConfig config = CommonDevice.DeviceIdentification.GetDeviceMessage<BumpConfig>(CommonDevice.Globals.CurrentDevice);

                    if (config != null)
                    {
                        byte t = (byte)config.MaximumTime;
                        // Both the byte maximum and zero count as unset and become the 60 second
                        // default.
                        if(t == byte.MaxValue || t == 0)
                        {
                            t = 60;
                        }
                        delay = t;
                    }
                }
                else
                {
                    // TestTime is the starting value; only Zero and FreshAir steps replace it with
                    // ZeroTime.
                    delay = bump.TestTime;
                    if (Globals.CurrentGasTest.IsBump)
                    {
                        delay = bump.TestTime;
                    }
                    else
                    {
                        switch(Globals.CurrentGasTest.CalStep)
                        {
                            case CalSteps.Zero:
                            case CalSteps.FreshAir:
                                delay = bump.ZeroTime;
                                break;

                            case CalSteps.Span1:
                            case CalSteps.Span2:
                                delay = bump.TestTime;
                                break;
                        }
                    }

                }
                BumpProgress = 0;
                ProgressVisible = true;


                int count = 0;
                // progressDelay is copied before a bump test shortens delay, so the bar still
                // fills over the full test time. Example: with 60 seconds each one-second tick
                // adds 1/60, reaching 0.5 after 30 ticks and stopping at 1.
                int progressDelay = delay;
                Log.Debug("Starting autofinish progress timer " + delay);
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                {
                    BumpProgress = ((double)++count) / ((double)progressDelay);
                    // The timer repeats while the callback returns true, so it stops at full
                    // progress or once the page is closed.
                    if (BumpProgress >= 1) return false;

                    return isOpen;
                });

                if (Globals.CurrentGasTest.IsBump)
                {
                    // Bump tests get their first NFC check after 5 seconds rather than the full
                    // time; on an enforcer, a not-finished reply makes NFCClosed call this again
                    // with 5, so the device is polled repeatedly.
                    delay = 5; // move on if done
                }
            }

            Log.Debug("Starting autofinish timer with interval " + delay);
            // delay is multiplied by the ticks per second to build a whole-second interval; the
            // callback returns false so it fires only once.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(delay * TimeSpan.TicksPerSecond), () =>
            {
                if (isOpen)
                {
                    if (Globals.CurrentGasTest.IsEnforcer || Globals.CurrentGasTest.IsBump)
                    {
                        Log.Debug("Autofinish check time ");
                        NFC.StartNFC();
                    }
                    else
                    {
                        NextStep();
                    }
                }
                return false;
            });
        }

        /// <summary>
        /// ProgressVisible and BumpProgress drive the progress bar filled by AutoCheckFinish, with
        /// BumpProgress running from 0 to 1.
        /// </summary>
        private bool _ProgressVisible;
        public bool ProgressVisible
        {
            get
            {
                return _ProgressVisible;
            }
            set
            {
                this.SetProperty(ref _ProgressVisible, value);
            }
        }

        double _BumpProgress;
        public double BumpProgress
        {
            get
            {
                return _BumpProgress;
            }
            set
            {
                this.SetProperty(ref _BumpProgress, value);
            }
        }

        /// <summary>
        /// ShowBumpDone is set back to true after a failed NFC exchange so the user can retry.
        /// </summary>
        private bool _ShowBumpDone;
        public bool ShowBumpDone
        {
            get
            {
                return _ShowBumpDone;
            }
            set
            {
                this.SetProperty(ref _ShowBumpDone, value);
            }
        }

        private bool _ShowBackAndExit;
        public bool ShowBackAndExit
        {
            get
            {
                return _ShowBackAndExit;
            }
            set
            {
                this.SetProperty(ref _ShowBackAndExit, value);
            }
        }

        private bool _ShowTitleOnly;
        public bool ShowTitleOnly
        {
            get
            {
                return _ShowTitleOnly;
            }
            set
            {
                this.SetProperty(ref _ShowTitleOnly, value);
            }
        }

        /// <summary>
        /// Bump tests always ask for the gas connection; calibration prompts follow the step, and a
        /// step not listed gives the literal "Done".
        /// </summary>
        public string Prompt
        {
            get
            {
                if (Globals.CurrentGasTest.IsBump)
                {
                    return Language.ResX.AppResources.ConnectGas;
                }
                switch (Globals.CurrentGasTest.CalStep)
                {
                    case CalSteps.Zero:
                        return Language.ResX.AppResources.PromptZero;
                    case CalSteps.FreshAir:
                        return Language.ResX.AppResources.PromptFreshAir;
                    case CalSteps.Span1:
                        return Language.ResX.AppResources.ConnectGas;
                    case CalSteps.Span2:
                        return Language.ResX.AppResources.ConnectGas;
                }
                return "Done";
            }
        }

        /// <summary>
        /// Secondary waiting text for the step, empty for bump tests.
        /// </summary>
        public string Prompt2
        {
            get
            {
                if (Globals.CurrentGasTest.IsBump)
                {
                    return "";
                }
                switch (Globals.CurrentGasTest.CalStep)
                {
                    case CalSteps.Zero:
                        return Language.ResX.AppResources.WaitZero;
                    case CalSteps.FreshAir:
                        return Language.ResX.AppResources.WaitFreshAir;
                    case CalSteps.Span1:
                        return Language.ResX.AppResources.WaitSpan1;
                    case CalSteps.Span2:
                        return Language.ResX.AppResources.WaitSpan2;
                }
                return "Done";
            }
        }

        /// <summary>
        /// The gas bottle shows for bump tests and span steps; BottleName and BottleMixLabel return
        /// text only when this is true.
        /// </summary>
        public bool ShowGasBottle
        {
            get
            {
                return Globals.CurrentGasTest.IsBump || Globals.CurrentGasTest.CalStep == CalSteps.Span1 || Globals.CurrentGasTest.CalStep == CalSteps.Span2;
            }
        }

        /// <summary>
        /// Skip-zero is offered only at the zero step of a calibration, matching the guard in the
        /// SkipZero command.
        /// </summary>
        public bool ShowSkipZero
        {
            get
            {
                return !Globals.CurrentGasTest.IsBump && Globals.CurrentGasTest.CalStep == CalSteps.Zero;
            }
        }

        public string SkipZeroLabel
        {
            get
            {
                return Language.ResX.AppResources.SkipZero;
            }
        }

        public string ButtonLabel
        {
            get
            {
                if (Globals.CurrentGasTest.IsBump)
                {
                    return Language.ResX.AppResources.BumpTestDone;
                }
                switch (Globals.CurrentGasTest.CalStep)
                {
                    case CalSteps.Zero:
                        return Language.ResX.AppResources.ZeroCalDone;
                    case CalSteps.FreshAir:
                        return Language.ResX.AppResources.FreshAirCalDone;
                    case CalSteps.Span1:
                        return Language.ResX.AppResources.Span1Done;
                    case CalSteps.Span2:
                        return Language.ResX.AppResources.Span2Done;
                }
                return "Done";
            }
        }

        /// <summary>
        /// Holds the service information and expiry config replies of one exchange; NFCClosed adds
        /// them to the device's messages only when every expected response arrived.
        /// </summary>
        List<ICommsMessage> _received;

        /// <summary>
        /// Each queued message raises the expected count and its handler raises the received count;
        /// NFCClosed compares the two to tell a complete exchange from a cut-off one.
        /// </summary>
        int _count_responses; 
        int _expected_responses;

        /// <summary>
        /// Set when the reported type or serial does not match the current device; NFCClosed checks
        /// it before anything else.
        /// </summary>
        bool _wrong_device;
        string _device_serial;
        int _device_type;

        /// <summary>
        /// Resets the exchange state and appends type and serial reads to the base messages,
        /// expecting 2 replies. More messages are chained from the handlers. Example: a matching
        /// device whose first status read shows a finished, fully spanned calibration expects 2 + 1
        /// + 2 + 1 = 6.
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            _received = new List<ICommsMessage>();

            List<ICommsMessage> m = base.PrepareNFCMessages();

            _count_responses = 0;
            _expected_responses = 0;
            _wrong_device = false;

            // need ID to check unit is right
            CommonComms.DeviceType deviceType = new CommonComms.DeviceType();
            deviceType.MessageResponse += Device_type_MessageResponse;
            m.Add(deviceType);
            _expected_responses++;

            SerialNumber s = new SerialNumber();
            s.MessageResponse += Device_serial_MessageResponse;
            m.Add(s);
            _expected_responses++;

            return m;
        }

        private void Device_type_MessageResponse(ICommsMessage m)
        {
            // Each handler detaches itself first, so it runs at most once per message.
            m.MessageResponse -= Device_type_MessageResponse;
            _device_type = (m as CommonComms.DeviceType).Device;
            Log.Debug("Got device type response " + (m as CommonComms.DeviceType).Device);

            ++_count_responses;
        }

        /// <summary>
        /// Compares the reported type and serial with the current device and its Snapshot0 serial;
        /// only on a match is a CalControl2 status read chained as a follow-up, raising the
        /// expected count to 3. _device_type comes from the type reply, which was queued before
        /// this one.
        /// </summary>
        private void Device_serial_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_serial_MessageResponse;
            _device_serial = (m as SerialNumber).Setting;
            Log.Debug("Got device serial response " + _device_serial);


            ++_count_responses;

            Snapshot0 ss = CommonDevice.DeviceIdentification.GetDeviceMessage<Snapshot0>(CommonDevice.Globals.CurrentDevice);
            if (_device_type == CommonDevice.Globals.CurrentDevice.DeviceType && _device_serial.Equals( ss.SerialNumber.Setting))
            {

                _bmp = new CalControl2();
                _bmp.Sending = false;  // override sending
                _bmp.MessageResponse += Bmp_MessageResponse;
                m.FollowUpMessages.Add(_bmp);
                _expected_responses++;
            }
            else
            {
                _wrong_device = true;
            }
        }

        CalControl2 _bmp;

        /// <summary>
        /// When the device reports the test finished, the result is stored and the step is saved as
        /// PreviousCalStep for HandleCalDone. If every sensor is spanned, service and expiry reads
        /// are chained. A bump off an enforcer, or a fully spanned test, also gets an end message.
        /// On an enforcer bump that is not finished, it waits two seconds and chains another status
        /// read within the same exchange.
        /// </summary>
        private void Bmp_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Bmp_MessageResponse;
            Log.Debug("Got bump state response " + (m as CalControl2).Sequence.ToString("X2"));

            ++_count_responses;

            if (_bmp.IsFinished)
            {
                Globals.CurrentGasTest.AddCalCtrl2Result(m as CalControl2);
                Globals.CurrentGasTest.PreviousCalStep = Globals.CurrentGasTest.CalStep;

                if (Globals.CurrentGasTest.AllSensorsSpanned(Globals.CurrentDevice.SensorSlots.Count))
                {
                    ServiceInformation si = new ServiceInformation();
                    si.MessageResponse += ServiceInformation_MessageResponse;
                    m.FollowUpMessages.Add(si);
                    _expected_responses++;

                    ExpiryConfig e = new ExpiryConfig();
                    e.MessageResponse += ExpiryConfig_MessageResponse;
                    m.FollowUpMessages.Add(e);
                    _expected_responses++;
                }

                // confirm successful
                if ((Globals.CurrentGasTest.IsBump && !ComplianceData.Globals.IsEnforcer) || Globals.CurrentGasTest.AllSensorsSpanned(Globals.CurrentDevice.SensorSlots.Count))
                {
                    CalControl2 c = CalControl2.CalEndMessage(Globals.CurrentDevice.SensorSlots.Count, Globals.CurrentGasTest.IsBump, Globals.CurrentGasTest.IsFactory);

                    c.MessageResponse += Cal_end_MessageResponse;
                    _expected_responses++;
                    m.FollowUpMessages.Add(c);
                }
            }
            else if(ComplianceData.Globals.IsEnforcer && CommonDevice.Globals.CurrentGasTest.IsBump)
            {
                Thread.Sleep(2000);
                _bmp = new CalControl2();
                _bmp.Sending = false;  // override sending
                _bmp.MessageResponse += Bmp_MessageResponse;
                m.FollowUpMessages.Add(_bmp);
                _expected_responses++;
            }
        }

        private void Cal_end_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Cal_end_MessageResponse;
            ++_count_responses;
        }

        /// <summary>
        /// Expiry and service information replies are kept in _received for NFCClosed to store on
        /// the device.
        /// </summary>
        private void ExpiryConfig_MessageResponse(ICommsMessage m)
        {
            ++_count_responses;

            m.MessageResponse -= ExpiryConfig_MessageResponse;
            _received.Add(m);
        }

        private void ServiceInformation_MessageResponse(ICommsMessage m)
        {
            ++_count_responses;

            m.MessageResponse -= ServiceInformation_MessageResponse;
            _received.Add(m);
        }

        /// <summary>
        /// Walks the low 8 bits; a sensor selected in SpanChannels fails when its bit is clear in
        /// SpanResultMap, and the result is true only if none failed. Example: SpanChannels 0b0101
        /// with SpanResultMap 0b0001 fails sensor 2, map becomes 4 and the result is false.
        /// </summary>
        private bool CheckCalPassed()
        {
            int map = 0;
            int sensor = 0;
            int bit = 1;
            while (sensor < 8)
            {
                if((_bmp.SpanChannels & bit) != 0)
                {
                    if ((_bmp.SpanResultMap & bit) == 0)
                    {
                        Log.Debug(Globals.CurrentGasTest.PreviousCalStep + " Failed sensor : " + sensor);
                        map |= bit;
                    }
                }

                ++sensor;
                bit <<= 1;
            }

            return map == 0;
        }

        /// <summary>
        /// A sensor is checked when its bit is in ZeroChannels or FreshAirChannels, and passes only
        /// with the same bit set in ZeroResultMap. Example: FreshAirChannels 0b10 with
        /// ZeroResultMap 0 fails sensor 1.
        /// </summary>
        private bool CheckZeroPassed()
        {
            int map = 0;
            // zero check
            int sensor = 0;
            int bit = 1;
            while(sensor < 8)
            {
                if((_bmp.ZeroChannels & bit) != 0 || (_bmp.FreshAirChannels & bit) != 0 )
                {
                    if ((_bmp.ZeroResultMap & bit) == 0)
                    {
                        Log.Debug(Globals.CurrentGasTest.PreviousCalStep + " Failed sensor : " + sensor);
                        map |= bit;
                    }
                }

                ++sensor;
                bit <<= 1;
            }

            return map == 0;
        }

        /// <summary>
        /// Routes a calibration after the device reports a step finished, keyed on PreviousCalStep.
        /// A failed check loads the CalFailed page with the status message. A pass moves to the
        /// next requested step in the order Zero, Span1, Span2 through the bottle pages, or shows
        /// the result page when nothing remains.
        /// </summary>
        void HandleCalDone()
        {
            string msg = "HandleCalDone: ";
            Log.Debug(msg + Globals.CurrentGasTest.PreviousCalStep);

            switch (Globals.CurrentGasTest.PreviousCalStep)
            {
                default:
                    break;
                case CalSteps.FreshAir:
                    Globals.CurrentGasTest.DoneFreshAirCal = true;
                    
                    // Fresh-air results use the zero check, which also covers fresh-air channels.
                    if (!CheckZeroPassed())
                    {
                        // fail, retry dialogue
                        CloseAllValves();
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp);
                        return;
                    }

                    // continue with other types of calibration
                    if (Globals.CurrentGasTest.DoZeroCal || Globals.CurrentGasTest.DoSpan1Cal || Globals.CurrentGasTest.DoSpan2Cal)
                    {
                        // CalStep is set before the confirmation page loads, leaving the next step
                        // in the shared test state.
                        if (Globals.CurrentGasTest.DoZeroCal)
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Zero;
                        }
                        else if (Globals.CurrentGasTest.DoSpan1Cal)
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Span1;
                        }
                        else
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Span2;
                        }

                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
                        return;
                    }

                    CloseAllValves();
                    // finished
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalResult>(), new CalResult2());
                    break;

                case CalSteps.Zero:
                    Globals.CurrentGasTest.DoneZeroCal = true;
                    if (!CheckZeroPassed())
                    {
                        // fail, retry dialogue
                        CloseAllValves();
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp);
                        return;
                    }

                    if (Globals.CurrentGasTest.DoSpan1Cal || Globals.CurrentGasTest.DoSpan2Cal)
                    {
                        if (Globals.CurrentGasTest.DoSpan1Cal)
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Span1;
                        }
                        else
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Span2;
                        }

                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
                        return;
                    }

                    CloseAllValves();
                    // finished 
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalResult>(), new CalResult2());
                    break;

                case CalSteps.Span1:
                    Globals.CurrentGasTest.DoneSpan1Cal = true;

                    if (!CheckCalPassed())
                    {
                        CloseAllValves();
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp);
                        
                        return;
                    }

                    // may have another span point
                    if (Globals.CurrentGasTest.DoSpan2Cal)
                    {
                        Globals.CurrentGasTest.CalStep = CalSteps.Span2;
                        // BottleSelectStep is set together with CalStep so the selection page is
                        // for the second span point.
                        Globals.CurrentGasTest.BottleSelectStep = CalSteps.Span2;
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>());
                        return;
                    }

                    // Per the logs, false means all bottles are finished and the result page
                    // loads. Otherwise DoneSpan1Cal is cleared so the next bottle repeats Span1.
                    // isOpen is cleared on both paths so the timers stop acting.
                    if(!Globals.CurrentGasTest.NextBottleIndex(false))
                    {
                        CloseAllValves();
                        Log.Debug("Cal all bottles finished");
                        isOpen = false;

                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalResult>(), new CalResult2());
                    }
                    else
                    {
                        Globals.CurrentGasTest.DoneSpan1Cal = false;
                        Log.Debug("Cal start next bottle");
                        isOpen = false;
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
                        return;
                    }
                    break;

                case CalSteps.Span2:
                    Globals.CurrentGasTest.DoneSpan2Cal = true;

                    if (!CheckCalPassed())
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp);
                        return;
                    }

                    // we're done
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalResult>(), new CalResult2());
                    break;
            }
        }


        private void CloseAllValves()
        {
            // Valves and pump are switched off only on an enforcer.
            if(Globals.CurrentGasTest.IsEnforcer)
            {
                Log.Debug("Closing all ports");
                PingEnforcer.Instance.SwitchOffValvesAndPump();
            }

        }

        /// <summary>
        /// Runs when the NFC exchange ends. A wrong device is reported first. A complete exchange
        /// stores the received messages and either advances a finished test (next bottle or
        /// BumpResult for bumps, HandleCalDone for calibrations), or, if unfinished, re-polls after
        /// 5 seconds on an enforcer and alerts the user otherwise. An incomplete exchange shows the
        /// failure popup or a generic communication error and re-shows the done button.
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");

            if (_wrong_device)
            {
                UserAlerts.AlertUserWait(Language.ResX.AppResources.WrongDevice);
            }
            else if (_count_responses >= _expected_responses)
            {
                Globals.CurrentDevice.Messages.AddRange(_received);

                if (_bmp.IsFinished)
                {
                    if (Globals.CurrentGasTest.IsBump)
                    {
                        // Per the logs, false means every bottle is finished; true loads the
                        // confirmation page for the next bottle.
                        if (!Globals.CurrentGasTest.NextBottleIndex(false))
                        {
                            CloseAllValves();
                            Log.Debug("Bump all bottles finished");
                            isOpen = false;
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.BumpResult>());
                        }
                        else
                        {
                            Log.Debug("Bump start next bottle");
                            isOpen = false;
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
                        }
                    }
                    else
                    {
                        HandleCalDone();
                    }
                } 
                else
                {
                    Log.Debug("Bump/cal not finished");
                    if(Globals.CurrentGasTest.IsEnforcer)
                    {
                        AutoCheckFinish(5);
                    }else if (Globals.CurrentGasTest.IsBump)
                    {
                        UserAlerts.AlertUserWait(Language.ResX.AppResources.BumpTestNotFinished);
                    }
                    else
                    {
                        UserAlerts.AlertUserWait(Language.ResX.AppResources.CalibrationNotFinished);
                    }

                }
            }
            else if (failMessage != null)
            {
                Popups.NFCFailPopup.Show(failMessage);
                ShowBumpDone = true;
            }
            else
            {
                UserAlerts.AlertUserWait(Language.ResX.AppResources.DeviceCommunicationFailed);
                ShowBumpDone = true;
            }
            // The base handler runs last on every path.
            base.NFCClosed(failMessage);
        }

        /// <summary>
        /// BottleName and BottleMixLabel are empty when no bottle is selected or the gas bottle is
        /// not shown.
        /// </summary>
        public string BottleName
        {
            get
            {
                if (Globals.CurrentGasTest.SelectedBottle == null)
                {
                    return "";
                }
                else if (ShowGasBottle)
                {
                    return Globals.CurrentGasTest.SelectedBottle.Name;
                }
                return "";
            }
        }

        public string BottleMixLabel
        {
            get
            {
                if (Globals.CurrentGasTest.SelectedBottle == null)
                {
                    return "";
                }
                else if (ShowGasBottle)
                {
                    return Globals.CurrentGasTest.SelectedBottle.MixLabel;
                }
                return "";
            }
        }
    }
}
