/*
 * Drives the screen for one bump test or calibration step, reading and updating the shared
 * Globals.CurrentGasTest state. Open sets the title and button visibility from the test kind. In
 * enforcer mode it also starts timers that launch the NFC exchange on their own and listens for
 * lid updates. PrepareNFCMessages queues device type and serial reads, then adds BumpControl
 * follow-ups as the replies come in. Each reply handler counts its response, and NFCClosed
 * compares that count with the expected total before it records results and moves to the next
 * page. isOpen is shared by the timers, the lid handler and the navigation code so that late
 * callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using Compliance;
using Compliance.ViewModels;
using Compliance.Interfaces;
using Compliance.Popups;
using CommonDevice;
using ComplianceInterfaces;
using Xamarin.Forms;
using ComplianceLib.Views.CalAndBump;
using CommonComms;
using USBComms;
using ComplianceDebug;
using ComplianceLib.Popups;
using Xamarin.Essentials;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class Bumping : BaseViewWithBackAndNFC
    {
        
        /// <summary>
        /// Starts an NFC session, and its can-execute check always allows it. In enforcer mode the
        /// button is hidden and AutoCheckFinish starts the same session from a timer.
        /// </summary>
        public Command BumpDone { get; set; }

        /// <summary>
        /// The title set here is only a default; Open replaces it with the bump, factory or
        /// calibration title.
        /// </summary>
        public Bumping()
        {
            Title = Language.ResX.AppResources.BumpTest;

            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });

            Back = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
            });

            BumpDone = new Command(() =>
            {
                NFC.StartNFC();
            }, () => { return true; });
        }

        /// <summary>
        /// Set to false on every Open and set to true only when the enforcer progress timer starts.
        /// </summary>
        bool _ProgressVisible;
        public bool ProgressVisible
        {
            get => _ProgressVisible;
            set
            {
                SetProperty(ref _ProgressVisible, value);
            }
        }

        /// <summary>
        /// Fraction of the enforcer wait that has passed, from 0 to 1, advanced once per second.
        /// With a delay of 10 it goes 0.1, 0.2 and so on up to 1.0.
        /// </summary>
        double _BumpProgress;
        public double BumpProgress
        {
            get => _BumpProgress;
            set
            {
                SetProperty(ref _BumpProgress, value);
            }
        }

        /// <summary>
        /// Hidden in enforcer mode, but set true again after a failed or incomplete NFC exchange so
        /// the user can retry by hand.
        /// </summary>
        bool _ShowBumpDone;
        public bool ShowBumpDone
        {
            get => _ShowBumpDone;
            set
            {
                SetProperty(ref _ShowBumpDone, value);
            }
        }

        bool _ShowBackAndExit;
        public bool ShowBackAndExit
        {
            get => _ShowBackAndExit;
            set
            {
                SetProperty(ref _ShowBackAndExit, value);
            }
        }

        bool _ShowTitleOnly;

        public bool ShowTitleOnly
        {
            get => _ShowTitleOnly;
            set
            {
                SetProperty(ref _ShowTitleOnly, value);
            }
        }

        /// <summary>
        /// True from Open until Close, a lid-open update or a finishing navigation. The timers and
        /// the lid handler check it so that callbacks arriving after the page has gone neither
        /// start NFC nor navigate.
        /// </summary>
        private bool isOpen;

        /// <summary>
        /// The flags are reset before base.Open runs. The title order gives bump precedence over
        /// factory, and plain calibration is the fallback.
        /// </summary>
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            isOpen = true;
            ProgressVisible = false;
            base.Open(pageContainer, page_data);
            if(Globals.CurrentGasTest.IsBump)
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
            // An empty property name signals that every property changed, so computed properties
            // such as Prompt, ButtonLabel and BottleName are re-read for the current step.
            OnPropertyChanged(string.Empty);

            // AutoCheckFinish(0) takes the path that reads the device timeout and shows the
            // progress bar. The lid subscription lets the page leave early if the lid is opened.
            if (Globals.CurrentGasTest.IsEnforcer)
            {
                AutoCheckFinish(0);
                PingEnforcer.Instance.EnforcerSensorUpdate += PingEnforcer_EnforcerSensorUpdate;
            }
        }

        /// <summary>
        /// The unsubscribe mirrors the subscription in Open, so it depends on IsEnforcer having the
        /// same value at both times.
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
        /// Acts only when the lid reports open and the page is still open. Clearing isOpen first
        /// makes repeated updates navigate home once. Navigation is marshalled to the main thread
        /// because the update comes through an event rather than the UI.
        /// </summary>
        private void PingEnforcer_EnforcerSensorUpdate(EnforcerSensorStatus s)
        {
            if (!s.State.Lid && isOpen)
            {
                isOpen = false;
                MainThread.BeginInvokeOnMainThread(() => {
                    LoadHomeView(true);
                });                
            }
        }
        /// <summary>
        /// A delay of 0 marks the first call. It derives the wait from the device's BumpConfig and
        /// runs a progress bar beside it. Any other delay only schedules one more NFC attempt after
        /// that many seconds. Nothing happens outside enforcer mode.
        /// </summary>
        private void AutoCheckFinish(int delay)
        {
            if (Globals.CurrentGasTest.IsEnforcer)
            {
                if (delay == 0)
                {

                    delay = 10;
                    // If there is no BumpConfig the wait stays 10 seconds. A MaximumTime that
                    // casts to 0 or 255 is treated as unset and also gives 10; for example, 30
                    // gives a 30-second wait.
                    BumpConfig bumpConfig = DeviceIdentification.GetDeviceMessage<BumpConfig>(Globals.CurrentDevice);
                    if (bumpConfig != null)
                    {
                        byte t = (byte)bumpConfig.MaximumTime;
                        if (t == 255 || t == 0) t = 10;
                        delay = t;
                    }
                    
                    BumpProgress = 0.0;
                    ProgressVisible = true;
                    int count = 0;
                    Log.Debug("Starting autofinish progress timer");
                    // Fires every second. The count is incremented before dividing, so the first
                    // tick already shows 1/delay. The timer stops at 1.0, or earlier once isOpen
                    // is false.
                    Device.StartTimer(new TimeSpan(0, 0, 1), () => 
                    {
                        BumpProgress = (double)++count / delay;
                        if (BumpProgress >= 1.0)
                            return false;
                        else
                            return isOpen;
                    });
                }
                Log.Debug("Starting autofinish timer with interval " + delay.ToString());
                // A one-shot timer, since it always returns false. It starts the NFC exchange only
                // if the page is still open. NFCClosed calls AutoCheckFinish(2) when the test is
                // not finished, which repeats this every 2 seconds without restarting the progress
                // bar.
                Device.StartTimer(new TimeSpan(0, 0, delay), () =>
                {
                    if (isOpen)
                    {
                        Log.Debug("Autofinish check time " );
                        NFC.StartNFC();
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Bumps always ask to connect gas. In calibration, Span1 and Span2 share that text, and
        /// any other step falls to the literal "Done".
        /// </summary>
        public string Prompt
        {
            get
            {
                if (Globals.CurrentGasTest.IsBump)
                {
                    return Language.ResX.AppResources.ConnectGas;
                }
                else
                {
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

                        default:
                            return "Done";
                    }
                }
            }
        }

        /// <summary>
        /// Second prompt line, which is empty for bumps and for calibration gives the wait text for
        /// the current step.
        /// </summary>
        public string Prompt2
        {
            get
            {
                if (Globals.CurrentGasTest.IsBump)
                {
                    return "";
                }
                else
                {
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

                        default:
                            return "Done";
                    }
                }
            }
        }

        /// <summary>
        /// True for bumps and for the span steps only, since zero and fresh air steps use no
        /// bottle. Both bottle label properties below are gated on it.
        /// </summary>
        public bool ShowGasBottle
        {
            get
            {
                return Globals.CurrentGasTest.IsBump || Globals.CurrentGasTest.CalStep == CalSteps.Span1 || Globals.CurrentGasTest.CalStep == CalSteps.Span2;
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
                else
                {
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

                        default:
                            return "Done";
                    }
                }
            }
        }
        /// <summary>
        /// Per-session state that PrepareNFCMessages resets. _expected_responses grows as follow-up
        /// messages are queued, so the completion check in NFCClosed matches the messages actually
        /// sent. _bmp keeps the bump state reply for CheckCalPassed, HandleCalDone and NFCClosed.
        /// </summary>
        int _count_responses;
        int _expected_responses;
        bool _wrong_device;
        string _device_serial;
        int _device_type;
        CommonComms.BumpControl _bmp;

        /// <summary>
        /// Adds two reads to the base messages, each expecting one response. The device type read
        /// is added before the serial read, and the serial handler compares against _device_type,
        /// so it relies on that reply having been handled first.
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            List<ICommsMessage> messages = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;
            _wrong_device = false;


            var dt = new CommonComms.DeviceType();
            dt.MessageResponse += Device_type_MessageResponse;
            messages.Add(dt);
            _expected_responses++;

            var serial = new CommonComms.SerialNumber();
            serial.MessageResponse += Device_serial_MessageResponse;
            messages.Add(serial);
            _expected_responses++;
            return messages;
        }

        /// <summary>
        /// Each handler detaches itself so a message object reports to this page only once.
        /// </summary>
        private void Device_type_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_type_MessageResponse;
            _device_type = (m as CommonComms.DeviceType).Device;
            Log.Debug("Got device type response " + (m as CommonComms.DeviceType).Device.ToString());
            _count_responses++;
        }

        /// <summary>
        /// The device is accepted only when both its type and its serial match the cached snapshot
        /// of Globals.CurrentDevice. A match queues a BumpControl read (Sending false) as a
        /// follow-up; a mismatch sets _wrong_device, which NFCClosed checks before anything else.
        /// </summary>
        private void Device_serial_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_serial_MessageResponse;
            _device_serial = (m as CommonComms.SerialNumber).Setting;
            Log.Debug("Got device serial response " + _device_serial);
            _count_responses++;

            var snapshot0 = DeviceIdentification.GetDeviceMessage<Snapshot0>(Globals.CurrentDevice);
            if (_device_type == Globals.CurrentDevice.DeviceType &&
                _device_serial.Equals(snapshot0.SerialNumber.Setting))
            {
                _bmp = new CommonComms.BumpControl();
                _bmp.Sending = false;                
                _bmp.MessageResponse += Bmp_MessageResponse;
                m.FollowUpMessages.Add(_bmp);
                _expected_responses++;
            }
            else
            {
                _wrong_device = true;
            }
        }

        /// <summary>
        /// When the device reports the bump or calibration finished, the current step is saved as
        /// PreviousCalStep before HandleCalDone changes CalStep. A BumpControl write with Control 0
        /// and the sensor slot count is then queued, which adds one more expected response.
        /// </summary>
        private void Bmp_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Bmp_MessageResponse;
            Log.Debug("Got bump state response " + (m as CommonComms.BumpControl).Control.ToString("X2"));
            _count_responses++;

            if (_bmp.IsFinished)
            {
                Globals.CurrentGasTest.PreviousCalStep = Globals.CurrentGasTest.CalStep;
                 var b = new CommonComms.BumpControl();
                b.MessageResponse += B_MessageResponse;
                b.Control = 0;
                b.NumberOfSensors = Globals.CurrentDevice.SensorSlots.Count;
                b.Sending = true;
                m.FollowUpMessages.Add(b);
                _expected_responses++;
            }
        }

        /// <summary>
        /// Handles the reply to the Control 0 write, which only counts toward completion.
        /// </summary>
        private void B_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= B_MessageResponse;
            Log.Debug("Got bump stop response " + (m as CommonComms.BumpControl).Control.ToString("X2"));
            _count_responses++;
        }

        /// <summary>
        /// Checks 8 sensor bits. A sensor fails when it is present in SensorMap but its Result bit
        /// is clear. For example, SensorMap 0b0101 with Result 0b0001 fails sensor 2 and returns
        /// false. An empty SensorMap always passes.
        /// </summary>
        bool CheckCalPassed()
        {
            int failed = 0;
            int i = 0;
            int mask = 1;

            while (i < 8)
            {
                if ((_bmp.SensorMap & mask) != 0 && (_bmp.Result & mask) == 0)
                {
                    Log.Debug(Globals.CurrentGasTest.PreviousCalStep.ToString() + " Failed sensor : " + i.ToString());
                    failed |= mask;
                }
                i++;
                mask <<= 1;
            }
            return failed == 0;
        }

        /// <summary>
        /// Runs on the step saved in PreviousCalStep. Each case sets its done flag and stores the
        /// result before the pass check, so failed attempts stay in the result lists. A failure
        /// opens CalFailed with _bmp. A pass moves on in the order fresh air, zero, span 1, span 2,
        /// skipping steps whose Do flag is off, and ends on CalResult.
        /// </summary>
        void HandleCalDone()
        {
            Log.Debug("HandleCalDone: " + Globals.CurrentGasTest.PreviousCalStep.ToString());

            switch (Globals.CurrentGasTest.PreviousCalStep)
            {
                case CalSteps.FreshAir:

                    Globals.CurrentGasTest.DoneFreshAirCal = true;
                    // Fresh air and zero results both go into ZeroResult and are told apart by
                    // IsZero and IsFreshAir.
                    Globals.CurrentGasTest.ZeroResult.Add(new CalBumpResult() {IsZero = false, IsFreshAir = true, Result = _bmp, SelectedBottle = Globals.CurrentGasTest.SelectedBottle});
                    if(!CheckCalPassed())
                    {                        
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp, false);
                        return;
                    }
                    if (Globals.CurrentGasTest.DoZeroCal || Globals.CurrentGasTest.DoSpan1Cal || Globals.CurrentGasTest.DoSpan2Cal)
                    {
                        if (Globals.CurrentGasTest.DoZeroCal)
                        {
                            Globals.CurrentGasTest.CalStep = CalSteps.Zero;                            
                        }
                        else
                        {
                            if (Globals.CurrentGasTest.DoSpan1Cal)
                            {
                                Globals.CurrentGasTest.CalStep = CalSteps.Span1;
                            }
                            else
                            {
                                Globals.CurrentGasTest.CalStep = CalSteps.Span2;
                            }
                        }
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
                    }
                    else
                    {                        
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.CalResult>(), new CalResult(), false);
                    }
                    break;

                case CalSteps.Zero:
                    Globals.CurrentGasTest.DoneZeroCal = true;
                    Globals.CurrentGasTest.ZeroResult.Add(new CalBumpResult() { IsZero = true, IsFreshAir = false, Result = _bmp, SelectedBottle = Globals.CurrentGasTest.SelectedBottle });
                    if (!CheckCalPassed())
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp, false);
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
                    }
                    else
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.CalResult>(), new CalResult(), false);
                    }
                    break;

                case CalSteps.Span1:
                    Globals.CurrentGasTest.DoneSpan1Cal = true;
                    Globals.CurrentGasTest.Span1Result.Add(new CalBumpResult() { Result = _bmp, SelectedBottle = Globals.CurrentGasTest.SelectedBottle });
                    if (!CheckCalPassed())
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp, false);
                        return;
                    }
                    // Span 2 goes through bottle selection rather than confirmation, with
                    // BottleSelectStep set to Span2.
                    if (Globals.CurrentGasTest.DoSpan2Cal)
                    {
                        Globals.CurrentGasTest.CalStep = CalSteps.Span2;
                        Globals.CurrentGasTest.BottleSelectStep = CalSteps.Span2;
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>(), null, false);
                    }
                    else
                    {
                        // When NextBottleIndex reports that no bottles remain, calibration ends.
                        // Otherwise DoneSpan1Cal is cleared and CalStep stays Span1, so the same
                        // step repeats with the next bottle.
                        if(!Globals.CurrentGasTest.NextBottleIndex(false))
                        {
                            Log.Debug("Cal all bottles finished");
                            isOpen = false;
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.CalResult>(), new CalResult(), false);
                        }
                        else
                        {
                            Globals.CurrentGasTest.DoneSpan1Cal = false; // do next bottle
                            Log.Debug("Cal start next bottle");
                            isOpen = false;
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
                        }
                        
                    }
                    break;

                case CalSteps.Span2:
                    Globals.CurrentGasTest.DoneSpan2Cal = true;
                    Globals.CurrentGasTest.Span2Result.Add(new CalBumpResult() { Result = _bmp, SelectedBottle = Globals.CurrentGasTest.SelectedBottle });
                    if (!CheckCalPassed())
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.CalFailed>(), _bmp, false);
                        return;
                    }
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.CalResult>(), new CalResult(), false);
                    break;

            }
        }

        /// <summary>
        /// A wrong device is reported first. The result is used only when every expected response
        /// arrived, and an incomplete exchange shows the failure message or a generic error.
        /// base.NFCClosed runs at the end on every path.
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            if (_wrong_device)
            {   
                Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.WrongDevice);
            }
            else
            {
                if (_count_responses >= _expected_responses)
                {
                    if (_bmp.IsFinished)
                    {
                        // The enforcer pump, valves and bottle LEDs are switched off once the test
                        // is finished, before results are stored or the page changes.
                        if (Globals.CurrentGasTest.IsEnforcer)
                        {
                            Log.Debug("Closing all ports"); 
                            PingEnforcer.Instance.PumpSpeed(0);
                            PingEnforcer.Instance.CloseAllValves();
                            LEDController.Instance.SetAllBottleLED(LEDController.LEDColours.Off);                            
                        }

                        // Each finished bump adds its _bmp to BumpResult. Then either the next
                        // bottle is confirmed or, once NextBottleIndex reports none left,
                        // BumpResult is shown.
                        if (Globals.CurrentGasTest.IsBump)
                        {
                            Globals.CurrentGasTest.BumpResult.Add(_bmp);
                            if (!Globals.CurrentGasTest.NextBottleIndex(false))
                            {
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
                            // A delay of 2 skips the config lookup and the progress bar and polls
                            // the device again in 2 seconds.
                            AutoCheckFinish(2);
                        }
                        else if(Globals.CurrentGasTest.IsBump)
                        {
                            Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.BumpTestNotFinished);                                                        
                        }
                        else
                        {
                            Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.CalibrationNotFinished);                            
                        }
                    }
                }
                else
                {
                    if (failMessage != null)
                    {
                        NFCFailPopup.Show(failMessage);
                        ShowBumpDone = true;
                    }
                    else
                    {
                        Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.DeviceCommunicationFailed);
                        ShowBumpDone = true;
                    }
                }
            }
            base.NFCClosed(failMessage);

        }

        /// <summary>
        /// Empty when there is no selected bottle or the current step uses no bottle.
        /// </summary>
        public string BottleName
        {
            get
            {
                if (Globals.CurrentGasTest.SelectedBottle == null)
                    return "";
                else
                {
                    if (ShowGasBottle)
                        return Globals.CurrentGasTest.SelectedBottle.Name;
                    return "";
                }

            }
        }
        /// <summary>
        /// Follows the same rules as BottleName, but returns the mix label.
        /// </summary>
        public string BottleMixLabel
        {
            get
            {
                if (Globals.CurrentGasTest.SelectedBottle == null)
                    return "";
                else
                {
                    if (ShowGasBottle)
                        return Globals.CurrentGasTest.SelectedBottle.MixLabel;
                    return "";
                }

            }
        }
    }
}
