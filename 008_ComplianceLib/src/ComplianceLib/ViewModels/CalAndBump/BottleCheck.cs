/*
 * Checks the pressure of the fresh-air inlet and up to four gas bottles before a gas test may
 * continue. Open loads the setup asynchronously, prepares a display state for every configured
 * bottle, and queues a pressure request through CheckBottles. M_MessageResponse grades each inlet
 * on the main thread, sets its LED and status text, and decides whether Continue is allowed. If
 * every check is perfect it continues by itself after one second; otherwise it polls again every
 * five seconds. The _isOpen flag and the _openGeneration counter stop asynchronous work and timers
 * from acting after Close.
 */
using System;
using System.Collections.Generic;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;

using USBComms.Comms;

using USBComms;
using Xamarin.Forms;
using CommonComms;
using Compliance.ViewModels;
using CommonDevice;
using Compliance.Data;
using Compliance;
using Compliance.Interfaces;
using ComplianceLib.Views.CalAndBump;

namespace ComplianceLib.ViewModels.CalAndBump {
    public class BottleCheck :  BaseViewWithBackModel {
        /// <summary>
        /// True only between the end of Open and Close. The Continue command, CheckBottles and both
        /// timer callbacks test it, so nothing runs against a closed page.
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// Bumped by every Open and by Close. Open compares it after awaiting the setup load: for
        /// example, Open sets it to 1, Close raises it to 2, and then the load finishes; because 1
        /// != 2, that Open stops there.
        /// </summary>
        private int _openGeneration;
        /// <summary>
        /// Loaded in Open. The response handler reads it for which pressure sensors are fitted and
        /// for the fresh-air warning threshold.
        /// </summary>
        private EnforcerSetup _enforcer_setup;
        private bool _CanProceed;
        private string _FinalStatus;
        /// <summary>
        /// Indexes of the bottles that at least one selected sensor uses, each listed once. A fault
        /// on one of these blocks continuing or removes the perfect result; a fault on any other
        /// bottle only changes what is displayed.
        /// </summary>
        private List<int> bottles_needed;
        /// <summary>
        /// Backing fields for per-slot visibility, kept in step with BottleStates[i].BottleVisible
        /// by BottleVisibility.
        /// </summary>
        private bool _Bottle1Visible;
        private bool _Bottle2Visible;
        private bool _Bottle3Visible;
        private bool _Bottle4Visible;

        /// <summary>
        /// Fresh-air inlet, read from pressure channel 0 and shown on bottle LED 0.
        /// </summary>
        public GasBottleState FreshAirState { get; set; }
        /// <summary>
        /// Fixed at four slots; slot i reads pressure channel i+1 and drives LED i+1.
        /// </summary>
        public List<GasBottleState> BottleStates { get; set; }
        public Command Continue { get; set; }

        /// <summary>
        /// The four slots created here bound every bottle index used later: an EnforcerBottleIndex
        /// above 3 would throw in Open.
        /// </summary>
        public BottleCheck()
        {
            BottleStates = new List<GasBottleState>();
            BottleStates.Add(new GasBottleState());
            BottleStates.Add(new GasBottleState());
            BottleStates.Add(new GasBottleState());
            BottleStates.Add(new GasBottleState());
            FreshAirState = new GasBottleState();
            Title = AppResources.BottleCheck;
            // Exit and Back both return to the home view.
            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });
            Back = new Command(() =>
            {
                LoadHomeView(true);
            });
            Continue = new Command(
                execute: () =>
                {
                    // A press that lands before Open has finished, or after Close, does nothing.
                    if (_isOpen == false) return;
                    // Fresh-air-only tests go to the bottle confirmation view; all other tests go
                    // to the alarm test.
                    if (Globals.CurrentGasTest.IsFreshAirOnly)
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>(), null, false);
                    }
                    else
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.AlarmTest>(), null, false);
                    }
                },
                canExecute: () =>
                {
                    // The CanProceed setter calls ChangeCanExecute, so the button re-enables as
                    // soon as a reading allows it.
                    return CanProceed;
                });
        }


        /// <summary>
        /// Async void, so callers cannot await it. The generation check below is what makes a late
        /// setup load harmless.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Continue stays disabled until a pressure reading has been graded.
            CanProceed = false;
            int generation = ++_openGeneration;
            _enforcer_setup= await EnforcerSetup.Load();
            // A Close, or a newer Open, happened while the setup was loading, so this run abandons
            // its work.
            if (generation != _openGeneration) return;
            bottles_needed = new List<int>();
            // Selected sensors with bottle indexes 1, 1 and 3 give bottles_needed = [1, 3]; each
            // of those bottles is opened and shown only once.
            foreach (SelectableSensor s in Globals.CurrentGasTest.EnforcerSensors)
            {
                int index = s.EnforcerBottleIndex;
                if (!bottles_needed.Contains(index))
                {
                    BottleStates[index].Open(Globals.CurrentGasTest.EnforcerBottles[index]);
                    BottleVisibility(index, true);
                    bottles_needed.Add(index);
                }
            }
            // The fresh-air state is always opened with no bottle and always shown.
            FreshAirState.Open(null);
            FreshAirState.BottleVisible = true;
            // Configured bottles that no sensor needs are shown as well, but they are not
            // required. Slots past the configured count are hidden: with two configured bottles,
            // slots 0 and 1 are shown and slots 2 and 3 are hidden.
            for (int i=0;i<BottleStates.Count;i++) { 
              if (i < Globals.CurrentGasTest.EnforcerBottles.Count){
                    if (!bottles_needed.Contains(i))
                    {
                        BottleStates[i].Open(Globals.CurrentGasTest.EnforcerBottles[i]);
                        BottleVisibility(i, true);
                    }
                }
                else
                {
                    BottleVisibility(i, false);
                }
            }
            // Set only after every state is prepared, so the first poll and any Continue press see
            // a complete page.
            _isOpen = true;
            // Subscribed on each Open and removed in Close, so paired Open and Close calls leave
            // one handler at most.
            Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
            // Starts the polling cycle; each graded response schedules the next step.
            CheckBottles();
        }

        private void M_MessageResponse(ICommsMessage m)
        {
            // Detached first, so each queued message is handled only once. Every CheckBottles call
            // attaches the handler to its own new message.
            m.MessageResponse -= M_MessageResponse;
            if (m is GasPressures)
            {
                // allok turns false only for conditions that block continuing; allperfect also
                // turns false for warnings. The main-thread lambda writes both, and they are read
                // at its end.
                bool allok = true;
                bool allperfect = true;
                // Status text, LEDs and CanProceed are all updated on the main thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    Log.Debug("Processing GasPressures");
                    double pressure;

                    // When no fresh-air pressure sensor is fitted, fresh air is always reported OK
                    // with a green LED.
                    if (_enforcer_setup.FreshAirPressureSensorFitted)
                    {
                        pressure = (m as GasPressures).PressuresPSI[0];
                        if (!(m as GasPressures).PressureConnected[0])
                        {
                            allok = false;
                            allperfect = false;
                            FreshAirState.BottleStatus = AppResources.NotConnected;
                            LEDController.Instance.SetBottleLED(0, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (!(m as GasPressures).PressureValid[0])
                        {
                            allok = false;
                            allperfect = false;
                            FreshAirState.BottleStatus = AppResources.Fault;
                            LEDController.Instance.SetBottleLED(0, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (pressure < 1.0)
                        {
                            allok = false;
                            allperfect = false;
                            FreshAirState.BottleStatus = AppResources.Empty;
                            LEDController.Instance.SetBottleLED(0, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (pressure < _enforcer_setup.FreshAirPressureWarning)
                        {
                            allperfect = false;
                            FreshAirState.BottleStatus = AppResources.Low;
                            LEDController.Instance.SetBottleLED(0, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else
                        {
                            LEDController.Instance.SetBottleLED(0, LEDController.LEDColours.Green, LEDController.LEDStates.Normal);
                            FreshAirState.BottleStatus = AppResources.OK;
                        }
                    }
                    else
                    {
                        LEDController.Instance.SetBottleLED(0, LEDController.LEDColours.Green, LEDController.LEDStates.Normal);
                        FreshAirState.BottleStatus = AppResources.OK;
                    }

                   // Only configured bottles are graded. Slot i reads channel i+1 because channel
                   // 0 belongs to fresh air.
                   for (int i = 0; i < Globals.CurrentGasTest.EnforcerBottles.Count; i++)
                    {

                        Log.Debug("Checking bottle " + i.ToString());
                        if (i==0 && !_enforcer_setup.Inlet1PressureSensorFitted)
                        {
                            // if inlet 1 bottle is fitted but there is no sensor then allow through
                            // will have been checked in SelectSensors
                            Log.Debug("Inlet1PressureSensorFitted not fitted");
                            continue;
                        }
                        if (i==1 && !_enforcer_setup.Inlet2PressureSensorFitted)
                        {
                            Log.Debug("Inlet2PressureSensorFitted not fitted");
                            continue;
                        }
                        if (i==2 && !_enforcer_setup.Inlet3PressureSensorFitted)
                        {
                            Log.Debug("Inlet3PressureSensorFitted not fitted");
                            continue;
                        }
                        if (i==3 && !_enforcer_setup.Inlet4PressureSensorFitted)
                        {
                            Log.Debug("Inlet4PressureSensorFitted not fitted");
                            continue;
                        }

                        // A GasPressures reply must carry at least one more channel than there are
                        // configured bottles.
                        pressure = (m as GasPressures).PressuresPSI[i+1];
                        GasBottle bottle = Globals.CurrentGasTest.EnforcerBottles[i];
                        Log.Debug($"Pressure: {pressure.ToString()} valid: {(m as GasPressures).PressureValid[i+1]} connected: {(m as GasPressures).PressureConnected[i+1]}");
                        Log.Debug($"Bottle {bottle.Name} Warning: {bottle.PressureWarning} port: {bottle.PortNumber} Expirty: {bottle.ExpireDate}");
                        // The checks run in this order, and the first match wins: not connected,
                        // invalid, empty, expired, low, expiring soon. The first three block
                        // continuing for a needed bottle; the last three only remove the perfect
                        // result.
                        if (!(m as GasPressures).PressureConnected[i+1])
                        {
                            // dont eneed all bottles to be perfect
                            if (bottles_needed.Contains(i))
                            {
                                allok = false;
                                allperfect = false;
                            }
                            BottleStates[i].BottleStatus = AppResources.NotConnected;
                            LEDController.Instance.SetBottleLED(i + 1, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (!(m as GasPressures).PressureValid[i+1])
                        {
                            if (bottles_needed.Contains(i))
                            {
                                allok = false;
                                allperfect = false;
                            }
                            BottleStates[i].BottleStatus = AppResources.Fault;
                            LEDController.Instance.SetBottleLED(i + 1, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (pressure< 1.0)
                        {

                            if (bottles_needed.Contains(i))
                            {
                                allok = false;
                                allperfect = false;
                            }
                            BottleStates[i].BottleStatus = AppResources.Empty;
                            LEDController.Instance.SetBottleLED(i + 1, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (bottle.ExpireDate <= DateTime.Now)
                        {
                            if (bottles_needed.Contains(i))
                            {
                                allperfect = false;
                            }
                            BottleStates[i].BottleStatus = AppResources.Expired;
                            LEDController.Instance.SetBottleLED(i + 1, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (pressure < bottle.PressureWarning)
                        {
                            if (bottles_needed.Contains(i))
                            {
                                allperfect = false;
                            }
                            BottleStates[i].BottleStatus = AppResources.Low;
                            LEDController.Instance.SetBottleLED(i + 1, LEDController.LEDColours.Off, LEDController.LEDStates.Normal);
                        }
                        else if (bottle.ExpireDate < DateTime.Now.AddDays(7.0))
                        {
                            if (bottles_needed.Contains(i))
                            {
                                allperfect = false;
                            }
                            // The expiry is shown as day and abbreviated month inside the
                            // localised template.
                            string soon = String.Format(AppResources.ExpiresSoon, bottle.ExpireDate.ToString("dd MMM"));
                            LEDController.Instance.SetBottleLED(i + 1, LEDController.LEDColours.Green, LEDController.LEDStates.Normal);
                            BottleStates[i].BottleStatus = soon;
                        }
                        else
                        {
                            LEDController.Instance.SetBottleLED(i + 1, LEDController.LEDColours.Green, LEDController.LEDStates.Normal);
                            BottleStates[i].BottleStatus = AppResources.OK;
                        }


                    }
                    // Three outcomes: any blocking fault shows BottlePreventsContinue, warnings
                    // only show BottleWarnings, and a perfect result clears the text.
                    if (allok==false)
                    {
                        FinalStatus = AppResources.BottlePreventsContinue;
                    }
                    else
                    {
                        if (allperfect==false)
                        {
                            FinalStatus = AppResources.BottleWarnings;
                        }
                        else
                        {
                            FinalStatus = "";
                        }
                    }
                    // With warnings but no blocking fault, the user can press Continue while
                    // polling carries on in the background.
                    CanProceed = allok;
                    
                    // Both timers return false, so each fires once. A perfect result continues
                    // after one second; anything else re-polls after five seconds, until the
                    // result is perfect or the page closes.
                    if (allperfect)
                    {
                        Xamarin.Forms.Device.StartTimer(interval: new TimeSpan(0, 0, 1),
                            callback: () =>
                            {
                                if (_isOpen)
                                {
                                    Continue.Execute(null);
                                }
                                return false;
                            });

                    }
                    else
                    {
                        Xamarin.Forms.Device.StartTimer(interval: new TimeSpan(0, 0, 5),
                            callback: () =>
                            {
                                if (_isOpen)
                                {
                                    CheckBottles();
                                }
                                return false;
                            });
                    }
                });
            }

        }


        /// <summary>
        /// Queues one pressure request. Its reply arrives in M_MessageResponse, which grades it and
        /// decides whether to poll again.
        /// </summary>
        private void CheckBottles()
        {
            if (_isOpen == false) return;
            GasPressures m = new GasPressures();
            m.MessageResponse += M_MessageResponse;

            Communicator.Instance.QueueMessage(m);
        }


        /// <summary>
        /// Reacts to any message timeout the communicator raises while subscribed, whichever
        /// message it was. It disables Continue and shows a timeout status on the main thread.
        /// </summary>
        private void Instance_MessageTimeout(ICommsMessage m)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                FinalStatus = "Enforcer timeout";
                CanProceed = false;
            });
        }

        /// <summary>
        /// Sets both the slot's own flag and the matching Bottle1Visible to Bottle4Visible
        /// property. An index outside 0 to 3 would throw at the list access before the switch is
        /// reached.
        /// </summary>
        private void BottleVisibility(int bottle, bool visible)
        {
            BottleStates[bottle].BottleVisible = visible;
            switch (bottle)
            {
                case 0:
                    Bottle1Visible = visible;
                    break;
                case 1:
                    Bottle2Visible = visible;
                    break;
                case 2:
                    Bottle3Visible = visible;
                    break;
                case 3:
                    Bottle4Visible = visible;
                    break;
            }
        }

        /// <summary>
        /// Clearing _isOpen stops pending timers and Continue from acting, and bumping the
        /// generation makes any Open still awaiting the setup load return early.
        /// </summary>
        public override void Close()
        {
            _isOpen = false;
            _openGeneration++;
            Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            base.Close();
        }

        /// <summary>
        /// Setting this always refreshes Continue's can-execute state, even when the value is
        /// unchanged.
        /// </summary>
        public bool CanProceed
        {
            get => _CanProceed;
            set
            {
                SetProperty(ref _CanProceed, value);
                Continue.ChangeCanExecute();
            }
        }

        public string FinalStatus
        {
            get => _FinalStatus;
            set
            {
                SetProperty(ref _FinalStatus, value);
            }
        }

        /// <summary>
        /// Visibility flags for the four bottle slots, set through BottleVisibility together with
        /// the matching slot state.
        /// </summary>
        public bool Bottle1Visible
        {
            get => _Bottle1Visible;
            set
            {
                SetProperty(ref _Bottle1Visible, value);
            }
        }
        public bool Bottle2Visible
        {
            get => _Bottle2Visible;
            set
            {
                SetProperty(ref _Bottle2Visible, value);
            }
        }
        public bool Bottle3Visible
        {
            get => _Bottle3Visible;
            set
            {
                SetProperty(ref _Bottle3Visible, value);
            }
        }
        public bool Bottle4Visible
        {
            get => _Bottle4Visible;
            set
            {
                SetProperty(ref _Bottle4Visible, value);
            }
        }
    }
}
