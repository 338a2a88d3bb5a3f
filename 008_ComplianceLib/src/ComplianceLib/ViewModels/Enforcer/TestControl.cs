/*
 * Drives an enforcer test screen where the user switches valves, the pump and the NFC coil,
 * watches sensor, pressure and system-state values, and runs an alarm test. Open subscribes to the
 * PingEnforcer and Communicator events, queues one-off pump and gas-pressure reads, and starts a
 * background loop that polls flow, gas pressures and pump current about once a second. Close stops
 * that loop and removes each handler Open added. StopRun and StartRun share Running and
 * _killEvent, and an alarm test pauses the loop until AlarmMonitorUpdate reports the test
 * finished. Device events usually reach the bound properties through
 * Device.BeginInvokeOnMainThread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

using Compliance;
using Compliance.ViewModels;
using Compliance.Popups;
using Compliance.Interfaces;
using UIBits;
using Language.ResX;

using CommonComms;
using UIBits.Controls;

using ComplianceDebug;
using ComplianceLib.Views.Enforcer;

namespace ComplianceLib.ViewModels.Enforcer
{
	public class TestControl : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Wakes the polling loop's one-second wait early so StopRun takes effect at once instead
        /// of after the current sleep.
        /// </summary>
        AutoResetEvent _killEvent;
        bool _RunningAlarmTest;
        NFCUI.Helper _tagHelper;
        string _Power;
        string _Availability;
        string _Faults;
        /// <summary>
        /// Set by Instance_CoilStatus just before it assigns NFCCoil, so the setter knows the value
        /// came from the enforcer and sends no SwitchCoil back; the setter clears it again on every
        /// assignment.
        /// </summary>
        bool _setting;
        string _FreshAirState;
        string _Inlet1State;
        string _Inlet2State;
        string _Inlet3State;
        string _Inlet4State;
        int _FreshAirPressure;
        int _Inlet1Pressure;
        int _Inlet2Pressure;
        int _Inlet3Pressure;
        int _Inlet4Pressure;
        int _NumberBottles;
        bool _ShowInlet1;
        bool _ShowInlet2;
        bool _ShowInlet3;
        bool _ShowInlet4;
        bool _CanRun;
        /// <summary>
        /// Read by the background polling task as its loop condition; it has no change
        /// notification.
        /// </summary>
        bool _Running;
        bool _NFCCoil;
        bool _FreshAirValve;
        bool _Inlet1Valve;
        bool _Inlet2Valve;
        bool _Inlet3Valve;
        bool _Inlet4Valve;
        bool _OutletValve;
        string _HallSensorFieldStrength;
        string _Vacuum;
        string _Flow;
        string _PumpSpeedFeedback;
        bool _allowValveSwitch = false;
        /// <summary>
        /// Holds the last requested pump speed; CheckCanCloseValves reads it to decide whether
        /// closing the last valve needs a prompt.
        /// </summary>
        int _PumpSpeed;
        bool _LidSensor;
        bool _AlarmTestDevice;
        string _LightMin;
        string _LightMax;
        string _PeakFreq0;
        string _PeakFreq1;
        string _PeakAmpl0;
        string _PeakAmpl1;
        string _LightPulses;

        // NFC response counting variables
        int _count_responses = 0;
        int _expected_responses = 0;

        AutoResetEvent _valveSwitchResponse = new AutoResetEvent(false);

        /// <summary>
        /// Both alarm-test commands have can-execute checks on RunningAlarmTest, so only one of
        /// Start and End is enabled at a time.
        /// </summary>
        public Command StartAlarmTest { get; set; }
        public Command EndAlarmTest { get; set; }
        public Command EnforcerReset { get; set; }

        public TestControl()
        {
            Title = AppResources.TestControl;
            _killEvent = new AutoResetEvent(false);
            // Exit returns to the home view, while Back loads the settings home page into the same
            // page container.
            Exit = new Command(() => LoadHomeView(true));
            Back = new Command(() => {_pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.SettingsHomePage>());});
            // Queues a Reset message with no response handler, so the screen gets no direct
            // confirmation of the reset.
            EnforcerReset = new Command(() => {
                USBComms.Comms.Reset sendCycle = new USBComms.Comms.Reset();
                USBComms.Communicator.Instance.QueueMessage(sendCycle);

            });
            // Polling is stopped first so the periodic flow, pressure and pump messages do not run
            // during the alarm test; Instance_AlarmMonitorUpdate restarts it when the test ends.
            StartAlarmTest = new Command(() => {
                StopRun();
                StartAlarmTesting();
            }, () => 
            {
                return !RunningAlarmTest;
            });
            // Ending only asks PingEnforcer to stop the monitor; RunningAlarmTest is cleared
            // later, when AlarmMonitorUpdate reports running as false.
            EndAlarmTest  = new Command(() => {
                USBComms.PingEnforcer.Instance.StopAlarmMonitor();
            }, () =>
            {
                return RunningAlarmTest;
            });
        }
        
        /// <summary>
        /// Determines if an alarm test is running
        /// </summary>
        public bool RunningAlarmTest
        {
            get 
            { 
                return _RunningAlarmTest; 
            }
            set 
            { 
                // The command buttons are refreshed only when SetProperty reports a real change,
                // and on the main thread because the flag can be set from device callbacks.
                if (SetProperty(ref _RunningAlarmTest, value))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        StartAlarmTest.ChangeCanExecute();
                        EndAlarmTest.ChangeCanExecute();
                    });
                     
                }
            }
        } 

        void StartAlarmTesting()
        {
            // Repeated calls while a test is active do nothing, so a second tag wait or monitor
            // start is never begun.
            if (RunningAlarmTest == true)
                return;

            RunningAlarmTest = true;
           
            // Do we think an alarm test device is connected to the enforcer
            if (AlarmTestDevice)
            {
                // With an alarm test device expected, the test waits for an NFC tag first; the
                // monitor starts only from _tagHelper_TagArrived once a tag is seen.
                _tagHelper = new NFCUI.Helper();

                _tagHelper.TagArrived += _tagHelper_TagArrived;
                 // If no tag arrives in time, TagArrived fires with false and the test is
                 // abandoned there.
                 _tagHelper.WaitForTag(10000);
            }
            else
            {
                // Without an alarm test device the monitor starts at once and no NFC session is
                // opened.
                USBComms.PingEnforcer.Instance.StartAlarmMonitor();
            }

        }

        /// <summary>
        /// Starting NFC here leads to PrepareNFCMessages, which sends the AlarmTest message
        /// carrying the RunningAlarmTest state set in StartAlarmTesting.
        /// </summary>
        void _tagHelper_TagArrived(bool arrived)
        {
            if(arrived)
            {
                USBComms.PingEnforcer.Instance.StartAlarmMonitor();
                NFC.StartNFC();
            }
            else
            {
                // On a missed tag the flag is cleared so StartAlarmTest becomes available again,
                // and only PeakFreq0 shows the failure text; other result fields keep their
                // previous values.
                Device.BeginInvokeOnMainThread(() =>
                                               {
                                                   RunningAlarmTest = false;
                                                   PeakFreq0 = "Failed - no NFC";
                });
            }
            
        }

        /// <summary>
        /// Calls base.Open first, then suppresses the lid check and resets the alarm flag before
        /// any device event can arrive.
        /// </summary>
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            IgnoreLid = true;
            RunningAlarmTest = false;
            // Seeds the lid indicator from PingEnforcer's stored sensor state; later changes come
            // from Instance_EnforcerSensorUpdate.
            LidSensor = USBComms.PingEnforcer.Instance.SensorState.State.Lid;

            USBComms.PingEnforcer.Instance.ValveStatus += Instance_ValveStatus;
            USBComms.Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
            USBComms.PingEnforcer.Instance.SpeedStatus += Instance_SpeedStatus;
            USBComms.PingEnforcer.Instance.FlowStatus += Instance_FlowStatus;
            USBComms.PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
            USBComms.PingEnforcer.Instance.AlarmMonitorUpdate += Instance_AlarmMonitorUpdate;
            USBComms.PingEnforcer.Instance.CoilStatus += Instance_CoilStatus;
            // ValveStatus is subscribed before the valve state is requested, so the reply reaches
            // Instance_ValveStatus.
            USBComms.PingEnforcer.Instance.ReadValveState();
            USBComms.PingEnforcer.Instance.SystemStateUpdate += Instance_SystemStateUpdate;

            // get the current pump setting
            USBComms.Comms.PumpSpeed pump = new USBComms.Comms.PumpSpeed();
            // This one-off pump read uses Speed_MessageResponse1, which also copies the speed
            // setting, while the polling loop's reads update only the current feedback.
            pump.Sending = false;
            pump.MessageResponse += Speed_MessageResponse1;

            USBComms.Communicator.Instance.QueueMessage(pump);

            // Initial gas-pressure read so the pressure panel fills before the first polling
            // cycle.
            USBComms.Comms.GasPressures gp = new USBComms.Comms.GasPressures();
            gp.MessageResponse += Gas_pressures_MessageResponse;
            USBComms.Communicator.Instance.QueueMessage(gp);

            // override the enumerated number
            NumberBottles = 2;

            // Starts polling only if PingEnforcer's last status says the enforcer is available;
            // otherwise EnforcerStatusUpdate starts it later.
            StartRun();
        }

        /// <summary>
        /// Each status byte is shown as eight binary digits, e.g. Power 5 becomes "101" and then
        /// "00000101"; PadLeft never shortens, so a value needing more than eight bits shows all of
        /// them.
        /// </summary>
        void Instance_SystemStateUpdate(USBComms.Comms.SystemState s)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Power = Convert.ToString(s.Power, 2).PadLeft(8, '0');
                Availability = Convert.ToString(s.Availability, 2).PadLeft(8, '0');
                Faults = Convert.ToString(s.Faults, 2).PadLeft(8, '0');
            });
        }

        public string Power
        {
            get { return _Power;}
            set {SetProperty(ref _Power,value);}
        }

        public string Availability
        {
            get { return _Availability; }
            set { SetProperty(ref _Availability, value); }
        }

        public string Faults
        {
            get { return _Faults; }
            set { SetProperty(ref _Faults, value); }
        }

        /// <summary>
        /// Acts only on a PumpSpeed response and removes itself first, so only the first such reply
        /// is handled.
        /// </summary>
        void Speed_MessageResponse1(ComplianceInterfaces.ICommsMessage m)
        {
            if (m is USBComms.Comms.PumpSpeed)
            {
                m.MessageResponse -= Speed_MessageResponse1;
                Device.BeginInvokeOnMainThread(() =>
                                               {
                                                   PumpSpeedFeedback = (m as USBComms.Comms.PumpSpeed).Current.ToString();
                                                   // Assigning PumpSpeed goes through its setter, so a
                                                   // changed value passes the same valve check and send
                                                   // as a user change.
                                                   PumpSpeed = (m as USBComms.Comms.PumpSpeed).Speed;
                });
            }
        }

        /// <summary>
        /// The alarm monitor is stopped four seconds after it reports running; returning false
        /// makes the timer fire only once.
        /// </summary>
        void Instance_AlarmMonitorUpdate(bool running, USBComms.Comms.EndAlarmTest s)
        {
            RunningAlarmTest = running;
            if (running)
            {
                Device.StartTimer(new TimeSpan(0, 0, 4), () =>
                {
                    USBComms.PingEnforcer.Instance.StopAlarmMonitor();
                    return false;
                });
            }
            else
            {
                // A null or invalid result marks only PeakFreq0 as failed; on success all seven
                // result fields are replaced. Either way StartRun then resumes the polling paused
                // for the test.
                if (s == null || !s.Valid)
                {
                    PeakFreq0 = "Failed";
                }
                else
                {
                    PeakFreq0 = s.PeakFrequency0.ToString();
                    PeakFreq1 = s.PeakFrequency1.ToString();
                    PeakAmpl0 = s.PeakAmplitude0.ToString();
                    PeakAmpl1 = s.PeakAmplitude1.ToString();
                    LightPulses = s.LightPulseCount.ToString();
                    LightMin = s.MinLight.ToString();
                    LightMax = s.MaxLight.ToString();
                }

                // restart continuous sensor pings
                StartRun();
            }
        }

        void Instance_EnforcerSensorUpdate(USBComms.EnforcerSensorStatus s)
        {
            // Updates with no State are ignored, so the lid indicator keeps its last value.
            if(s.State != null)
            {
                
                LidSensor = s.State.Lid;

            }
        }

        void Instance_CoilStatus(USBComms.Comms.NFCCoilOptions status)
        {
            // The flag must be raised before the assignment, since the NFCCoil setter tests it to
            // avoid echoing the state back as a SwitchCoil command.
            _setting = true;
            NFCCoil = (status == USBComms.Comms.NFCCoilOptions.Device);
        }

        /// <summary>
        /// Unsubscribes first because each GasPressures message, from Open and from every polling
        /// cycle, subscribes this handler once.
        /// </summary>
        void Gas_pressures_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            m.MessageResponse -= Gas_pressures_MessageResponse;

            USBComms.Comms.GasPressures gp = m as USBComms.Comms.GasPressures;
            // The reported bottle count is reduced by one before use, e.g. a reported 3 gives
            // NumberBottles 2, showing Inlet1 and Inlet2 and hiding Inlet3 and Inlet4.
            NumberBottles = gp.NumberBottles - 1;
            // Index 0 is fresh air and indexes 1 to 4 are the inlets; for each, NotConnected takes
            // precedence over the validity check, and only a connected and valid sensor shows OK.
            FreshAirPressure = (int)gp.PressuresPSI[0];
            if (!gp.PressureConnected[0])
                FreshAirState = AppResources.NotConnected;
            else if (gp.PressureValid[0])
                FreshAirState = AppResources.OK;
            else
                FreshAirState = AppResources.Fault;

            // Inlets beyond NumberBottles are neither read nor reset, so they keep whatever
            // pressure and state they last had.
            if (NumberBottles > 0)
            {
                Inlet1Pressure = (int)gp.PressuresPSI[1];
                if (!gp.PressureConnected[1])
                    Inlet1State = AppResources.NotConnected;
                else if (gp.PressureValid[1])
                    Inlet1State = AppResources.OK;
                else
                    Inlet1State = AppResources.Fault;
            }

            if (NumberBottles > 1)
            {
                Inlet2Pressure = (int)gp.PressuresPSI[2];
                if (!gp.PressureConnected[2])
                    Inlet2State = AppResources.NotConnected;
                else if (gp.PressureValid[2])
                    Inlet2State = AppResources.OK;
                else
                    Inlet2State = AppResources.Fault;
            }

            if (NumberBottles > 2)
            {
                Inlet3Pressure = (int)gp.PressuresPSI[3];
                if (!gp.PressureConnected[3])
                    Inlet3State = AppResources.NotConnected;
                else if (gp.PressureValid[3])
                    Inlet3State = AppResources.OK;
                else
                    Inlet3State = AppResources.Fault;
            }

            if (NumberBottles > 3)
            {
                Inlet4Pressure = (int)gp.PressuresPSI[4];
                if (!gp.PressureConnected[4])
                    Inlet4State = AppResources.NotConnected;
                else if (gp.PressureValid[4])
                    Inlet4State = AppResources.OK;
                else
                    Inlet4State = AppResources.Fault;
            }
        }

        /// <summary>
        /// Reads straight through to the Communicator; the empty setter discards any assigned
        /// value.
        /// </summary>
        public bool IsBigEndian
        {
            get
            {
                return USBComms.Communicator.Instance.IsBigEndian;
            }
            set{}
        }

        public string FreshAirState
        {
            get { return _FreshAirState; }
            set { SetProperty(ref _FreshAirState, value); }
        }

        public string Inlet1State
        {
            get { return _Inlet1State; }
            set { SetProperty(ref _Inlet1State, value); }
        }

        public string Inlet2State
        {
            get { return _Inlet2State; }
            set { SetProperty(ref _Inlet2State, value); }
        }

        public string Inlet3State
        {
            get { return _Inlet3State; }
            set { SetProperty(ref _Inlet3State, value); }
        }

        public string Inlet4State
        {
            get { return _Inlet4State; }
            set { SetProperty(ref _Inlet4State, value); }
        }

        public int FreshAirPressure
        {
            get { return _FreshAirPressure; }
            set { SetProperty(ref _FreshAirPressure, value); }
        }

        public int Inlet1Pressure
        {
            get { return _Inlet1Pressure; }
            set { SetProperty(ref _Inlet1Pressure, value); }
        }

        public int Inlet2Pressure
        {
            get { return _Inlet2Pressure; }
            set { SetProperty(ref _Inlet2Pressure, value); }
        }

        public int Inlet3Pressure
        {
            get { return _Inlet3Pressure; }
            set { SetProperty(ref _Inlet3Pressure, value); }
        }

        public int Inlet4Pressure
        {
            get { return _Inlet4Pressure; }
            set { SetProperty(ref _Inlet4Pressure, value); }
        }

        void Instance_FlowStatus(USBComms.Comms.FlowSensors flows)
        {
            // Vacuum is shown to one decimal place, e.g. 12.345 kPa gives "12.3".
            Vacuum = flows.VACPressureSensorKPA.ToString("F1");
            Flow = flows.FlowPressureSensor.ToString();
            HallSensorFieldStrength = flows.FlowPressureSensor.ToString();
        }

        /// <summary>
        /// A fault report replaces the feedback text and leaves PumpSpeed untouched; otherwise both
        /// the current reading and the speed setting are copied.
        /// </summary>
        void Instance_SpeedStatus(USBComms.Comms.PumpSpeed speed, bool fault)
        {
            Device.BeginInvokeOnMainThread(() =>
                                           {
                                               if(fault)
                PumpSpeedFeedback = "Fault";
                else
                {
                    PumpSpeedFeedback = speed.Current.ToString();
                    PumpSpeed = speed.Speed;
                }
            });
        }

        /// <summary>
        /// Any message timeout stops polling; it starts again through EnforcerStatusUpdate or the
        /// end of an alarm test.
        /// </summary>
        void Instance_MessageTimeout(ComplianceInterfaces.ICommsMessage m)
        {
            StopRun();
        }

        void Instance_ValveStatus(USBComms.Comms.ValveState status)
        {
            // Marshalled to the main thread so the six change notifications are raised where the
            // bindings read them.
            Device.BeginInvokeOnMainThread(() =>
            {
                // We are overwriting here as we are not want to cause the event hander to be called
                _Inlet1Valve = status.Inlet1;
                _Inlet2Valve = status.Inlet2;
                _Inlet3Valve = status.Inlet3;
                _Inlet4Valve = status.Inlet4;
                _OutletValve = status.Outlet1;
                _FreshAirValve = status.FreshAir;

                // now just say that they have been changed
                OnPropertyChanged("Inlet1Valve");
                // Notifications are raised for all six valves whether or not each one changed.
                OnPropertyChanged("Inlet2Valve");
                OnPropertyChanged("Inlet3Valve");
                OnPropertyChanged("Inlet4Valve");
                OnPropertyChanged("FreshAirValve");
                OnPropertyChanged("OutletValve");
                
                
            });
        }

        /// <summary>
        /// Polling is stopped before the handlers are removed; each event subscribed in Open is
        /// unsubscribed here.
        /// </summary>
        public override void Close()
        {
            StopRun();
            USBComms.PingEnforcer.Instance.ValveStatus -= Instance_ValveStatus;
            USBComms.Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            USBComms.PingEnforcer.Instance.SpeedStatus -= Instance_SpeedStatus;
            USBComms.PingEnforcer.Instance.FlowStatus -= Instance_FlowStatus;
            USBComms.PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
            USBComms.PingEnforcer.Instance.AlarmMonitorUpdate -= Instance_AlarmMonitorUpdate;
            USBComms.PingEnforcer.Instance.CoilStatus -= Instance_CoilStatus;
            USBComms.PingEnforcer.Instance.SystemStateUpdate -= Instance_SystemStateUpdate;
            base.Close();
        }

        /// <summary>
        /// Availability both sets CanRun and starts or stops polling, so the loop follows the
        /// enforcer's reported state.
        /// </summary>
        public void EnforcerStatusUpdate(USBComms.EnforcerSystemStatus s)
        {
            if(s.Available == true)
            {
                CanRun = true;
                // Starting only when not Running keeps a second polling task from being launched
                // beside the first.
                if (Running == false)
                    StartRun();
            }
            else
            {
                CanRun = false;
                StopRun();
            }
        }

        public int NumberBottles
        {
            get {return _NumberBottles;}
            set 
            { 
                // The four Show flags are recomputed on every assignment, e.g. 2 shows Inlet1 and
                // Inlet2 and hides Inlet3 and Inlet4; 0 or less hides all four.
                SetProperty(ref _NumberBottles, value);
                ShowInlet1 = NumberBottles > 0;
                ShowInlet2 = NumberBottles > 1;
                ShowInlet3 = NumberBottles > 2;
                ShowInlet4 = NumberBottles > 3;
            }
        }

        public bool ShowInlet1
        {
            get { return _ShowInlet1; }
            set { SetProperty(ref _ShowInlet1, value); }
        }

        public bool ShowInlet2
        {
            get { return _ShowInlet2; }
            set { SetProperty(ref _ShowInlet2, value); }
        }

        public bool ShowInlet3
        {
            get { return _ShowInlet3; }
            set { SetProperty(ref _ShowInlet3, value); }
        }

        public bool ShowInlet4
        {
            get { return _ShowInlet4; }
            set { SetProperty(ref _ShowInlet4, value); }
        }

        public bool CanRun
        {
            get { return _CanRun; }
            set { SetProperty(ref _CanRun, value); }
        }

        public bool Running
        {
            get { return _Running; }
            set {_Running = value;}
        }

        void StopRun()
        {
            Running = false;
            // Running is cleared before the event is set, so the woken loop sees false and exits
            // instead of polling again.
            _killEvent.Set();
        }

        /// <summary>
        /// Starts the polling loop that refreshes flow, gas pressures and pump current about once a
        /// second until StopRun or a timeout clears Running.
        /// </summary>
        void StartRun()
        {
            // A one-millisecond wait consumes a signal left by an earlier StopRun; an
            // AutoResetEvent stays set until a wait takes it, and a stale signal would cut the new
            // loop's first sleep short.
            _killEvent.WaitOne(1);
            // Running is taken from PingEnforcer's last reported availability, so if the enforcer
            // is unavailable the task starts and exits without sending anything.
            Running = USBComms.PingEnforcer.Instance.LastStatus.Available;
            // The loop runs on a thread-pool task, so the response handlers it attaches are called
            // off the UI thread and marshal their property updates themselves.
            Task.Run(() =>
            {
                while (Running)
                {

                    USBComms.PingEnforcer.Instance.ReadFlowSensors();

                    USBComms.Comms.GasPressures gp = new USBComms.Comms.GasPressures();
                    gp.MessageResponse += Gas_pressures_MessageResponse;
                    USBComms.Communicator.Instance.QueueMessage(gp);

                    // get the current pump setting
                    USBComms.Comms.PumpSpeed pump = new USBComms.Comms.PumpSpeed();
                    pump.Sending = false;
                    // These periodic pump reads use Speed_MessageResponse, which updates only the
                    // feedback text and never assigns PumpSpeed, so polling cannot trigger the
                    // pump-speed prompt.
                    pump.MessageResponse += Speed_MessageResponse;
                    USBComms.Communicator.Instance.QueueMessage(pump);
                    // Sleeps up to one second, or returns at once when StopRun sets _killEvent.
                    _killEvent.WaitOne(1000);
                }
            });
        }

        /// <summary>
        /// Assumes the message is a PumpSpeed; it is attached only to PumpSpeed messages queued by
        /// the polling loop.
        /// </summary>
        void Speed_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                PumpSpeedFeedback = (m as USBComms.Comms.PumpSpeed).Current.ToString();
            });
        }

        public bool NFCCoil
        {
            set
            {
                if(SetProperty(ref _NFCCoil,value))
                {
                    // Only a change made from the screen sends SwitchCoil: true selects the Device
                    // coil option and false selects Tag.
                    if(_setting == false)
                    {
                        // send a command to turn it on
                        if (_NFCCoil == true)
                            USBComms.PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Device);
                        else
                            USBComms.PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
                    }
                }
                // Cleared even when the value did not change, so a coil report matching the
                // current state cannot leave the flag set for the next user change.
                _setting = false;
            }
            get
            {
                return _NFCCoil;
            }
        }

        /// <summary>
        /// Opening a valve is sent to the enforcer at once; closing goes through
        /// CheckCanCloseValves, which may prompt before sending. The Inlet setters follow the same
        /// pattern.
        /// </summary>
        public bool FreshAirValve
        {
            set
            {
                if(SetProperty(ref _FreshAirValve,value))
                {
                    if (_FreshAirValve == false)
                    {
                        CheckCanCloseValves((int) USBComms.PingEnforcer.VALVES.FreshAir);
                    }
                    else
                        USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.FreshAir, _FreshAirValve, true);
                }
            }
            get { return _FreshAirValve; }
        }

        /// <summary>
        /// Same as FreshAirValve, with Inlet1 as the valve index passed to CheckCanCloseValves.
        /// </summary>
        public bool Inlet1Valve
        {
            set
            {
                if (SetProperty(ref _Inlet1Valve, value))
                {
                    if (_Inlet1Valve == false)
                    {
                        CheckCanCloseValves((int)USBComms.PingEnforcer.VALVES.Inlet1);
                    }
                    else
                        USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.Inlet1, _Inlet1Valve, true);
                }
            }
            get { return _Inlet1Valve; }
        }

        public bool Inlet2Valve
        {
            set
            {
                if (SetProperty(ref _Inlet2Valve, value))
                {
                    if (_Inlet2Valve == false)
                    {
                        CheckCanCloseValves((int)USBComms.PingEnforcer.VALVES.Inlet2);
                    }
                    else
                        USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.Inlet2, _Inlet2Valve, true);
                }
            }
            get { return _Inlet2Valve; }
        }

        public bool Inlet3Valve
        {
            set
            {
                if (SetProperty(ref _Inlet3Valve, value))
                {
                    if (_Inlet3Valve == false)
                    {
                        CheckCanCloseValves((int)USBComms.PingEnforcer.VALVES.Inlet3);
                    }
                    else
                        USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.Inlet3, _Inlet3Valve, true);
                }
            }
            get { return _Inlet3Valve; }
        }

        public bool Inlet4Valve
        {
            set
            {
                if (SetProperty(ref _Inlet4Valve, value))
                {
                    if (_Inlet4Valve == false)
                    {
                        CheckCanCloseValves((int)USBComms.PingEnforcer.VALVES.Inlet4);
                    }
                    else
                        USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.Inlet4, _Inlet4Valve, true);

                }
            }
            get { return _Inlet4Valve; }
        }

        /// <summary>
        /// The outlet is switched directly with no prompt, and it is not counted by the
        /// closed-valve checks in CheckCanCloseValves and the PumpSpeed setter.
        /// </summary>
        public bool OutletValve
        {
            set
            {
                if (SetProperty(ref _OutletValve, value))
                {
                    USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.Outlet, _OutletValve, true);
                }
            }
            get { return _OutletValve; }
        }

        /// <summary>
        /// Port labels are the localized Portn format filled with the inlet number 1 to 4.
        /// </summary>
        public string Inlet1Label
        {
            get { return string.Format(AppResources.Portn, 1); }
        }

        public string Inlet2Label
        {
            get { return string.Format(AppResources.Portn, 2); }
        }

        public string Inlet3Label
        {
            get { return string.Format(AppResources.Portn, 3); }
        }

        public string Inlet4Label
        {
            get { return string.Format(AppResources.Portn, 4); }
        }

        public string HallSensorFieldStrength
        {
            get { return _HallSensorFieldStrength; }
            set { SetProperty(ref _HallSensorFieldStrength, value); }
        }

        public string Vacuum
        {
            get { return _Vacuum; }
            set { SetProperty(ref _Vacuum, value); }
        }

        public string Flow
        {
            get { return _Flow; }
            set { SetProperty(ref _Flow, value); }
        }

        public string PumpSpeedFeedback
        {
            get { return _PumpSpeedFeedback; }
            set { SetProperty(ref _PumpSpeedFeedback, value); }
 
        }

        /// <summary>
        /// Called after the setter has already stored false, so the check sees the requested valve
        /// as closed; a prompt appears only when that leaves fresh air and all four inlets closed
        /// with a pump speed above zero.
        /// </summary>
        void CheckCanCloseValves(int valve)
        {
            // Reads the backing fields rather than the properties, which hold the same values, and
            // does not include the outlet valve.
            if(!_FreshAirValve && !_Inlet1Valve && !_Inlet2Valve && !_Inlet3Valve && !_Inlet4Valve && _PumpSpeed > 0)
            {
                // The first callback undoes the toggle by storing true in the backing field and
                // notifying, without sending anything; the second sends the close. E.g. closing
                // Inlet3 with every other valve closed and pump speed 40 shows the prompt.
                AlertPopup.ShowAlertYesNo(AppResources.ClosingValves, AppResources.CloseValveWhilePumpRunning,0,
                               () =>
                               {
                                   // The cases assume (int)VALVES.FreshAir is 0 and BOTTLE1 to
                                   // BOTTLE4 are 1 to 4, matching the casts made by the callers.
                                   switch(valve)
                                   {
                                        case 0:
                                            this._FreshAirValve = true;
                                            OnPropertyChanged("FreshAirValve");
                                            break;
                                        case 1:
                                            this._Inlet1Valve = true;
                                            OnPropertyChanged("Inlet1Valve");
                                            break;
                                        case 2:
                                            this._Inlet2Valve = true;
                                            OnPropertyChanged("Inlet2Valve");
                                            break;
                                        case 3:
                                            this._Inlet3Valve = true;
                                            OnPropertyChanged("Inlet3Valve");
                                            break;
                                        case 4:
                                            this._Inlet4Valve = true;
                                            OnPropertyChanged("Inlet4Valve");
                                            break;
                                   }
                               },
                               () =>
                               {
                                   // Enum arithmetic turns the index back into a valve, e.g. 3
                                   // gives FreshAir + 3.
                                   USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.FreshAir + valve, false, true);
                               });
            }
            else
                USBComms.PingEnforcer.Instance.SwitchValve(USBComms.PingEnforcer.VALVES.FreshAir + valve, false, true);
        }

        /// <summary>
        /// A changed speed is sent to the enforcer, unless fresh air and all four inlets are closed
        /// and the new speed is above zero, in which case the user is asked first.
        /// </summary>
        public int PumpSpeed
        {
            get { return _PumpSpeed; }
            set
            {
                if(SetProperty(ref _PumpSpeed,value))
                {
                    // E.g. setting 50 with every inlet and fresh air closed shows the prompt;
                    // setting 0 never does, because of the speed check.
                    if (!FreshAirValve && !Inlet1Valve && !Inlet2Valve && !Inlet3Valve && !Inlet4Valve && _PumpSpeed > 0)
                    {
                        AlertPopup.ShowAlertYesNo(AppResources.PumpSpeed, AppResources.ChangeSpeedWithNoValve,0,
                                       () => //yes
                                       {
                                            // Writes the backing field so the setter does not run
                                            // again; no speed is sent, and the enforcer keeps
                                            // whatever setting it had.
                                            _PumpSpeed = 0;
                                            OnPropertyChanged("PumpSpeed");
                                           
                                       },
                                       () => //no
                                       {
                                            // Sends the speed stored before the prompt was shown.
                                            USBComms.PingEnforcer.Instance.PumpSpeed(_PumpSpeed);
                                      
                                       });
                    }
                    else
                        USBComms.PingEnforcer.Instance.PumpSpeed(_PumpSpeed);
                }
            }
        }

        public bool LidSensor
        {
            get { return _LidSensor; }
            set { SetProperty(ref _LidSensor, value); }
        }

        public bool AlarmTestDevice
        {
            get {return _AlarmTestDevice;}
            set { SetProperty(ref _AlarmTestDevice, value); }
        }

        public string LightMin
        {
            get { return _LightMin; }
            set
            { SetProperty(ref _LightMin, value); }
        }

        public string LightMax
        {
            get { return _LightMax; }
            set { SetProperty(ref _LightMax, value); }
        }

        public string PeakFreq0
        {
            get { return _PeakFreq0; }
            set { SetProperty(ref _PeakFreq0, value); }
        }

        public string PeakFreq1
        {
            get { return _PeakFreq1; }
            set { SetProperty(ref _PeakFreq1, value); }
        }

        public string PeakAmpl0
        {
            get { return _PeakAmpl0; }
            set { SetProperty(ref _PeakAmpl0, value); }
        }

        public string PeakAmpl1
        {
            get { return _PeakAmpl1; }
            set { SetProperty(ref _PeakAmpl1, value); }
        }

        public string LightPulses
        {
            get { return _LightPulses; }
            set { SetProperty(ref _LightPulses, value); }
        }

        /// <summary>
        /// Device is expected to receive the following messages
        ///   AlarmTest
        /// </summary>
        /// <returns>A list of messages to be prepared in preparation for the NFC open</returns>
        public override List<ComplianceInterfaces.ICommsMessage> PrepareNFCMessages()
        {
            // Starts from the base list, resets the response counters for this NFC session, and
            // adds one AlarmTest message, so one response is expected.
            List<ComplianceInterfaces.ICommsMessage> messages = base.PrepareNFCMessages();

            _count_responses = 0;
            _expected_responses = 0;

            Log.Debug("Prepare AlarmTest: " + this.RunningAlarmTest.ToString());

            // State carries the current RunningAlarmTest, so the enforcer receives whether the
            // alarm test is active.
            AlarmTest at = new AlarmTest();
            at.State = RunningAlarmTest;            // Trigger alarm test on enforcer
            at.Mode = 6;
            at.MessageResponse +=  At_MessageResponse;
            at.Sending = true;
            messages.Add(at);
            _expected_responses++;

            return messages;
        }

        /// <summary>
        /// Counts each AlarmTest reply once, since the handler removes itself before counting.
        /// </summary>
        void At_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            m.MessageResponse -= At_MessageResponse;
            _count_responses++;
        }

        /// <summary>
        /// Called when the NFC connection has closed
        /// </summary>
        public override void NFCClosed(ComplianceInterfaces.ICommsMessage failMessage)
        {
            // Fewer replies than expected means the session ended early: the alarm flag is cleared
            // and the user is told, with the fail message when one was given or a generic alert
            // otherwise.
            Log.Debug("NFCClosed");
            if(_count_responses < _expected_responses)
            {
                if(failMessage != null)
                {
                    this.RunningAlarmTest = false;
                    ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
                }
                else
                {
                    this.RunningAlarmTest = false;
                    UserAlerts.AlertUserWait("Communication with device failed to complete");
                }
            }

            // base.NFCClosed runs in every case, whether or not all responses arrived.
            base.NFCClosed(failMessage);
       }
    }
}
