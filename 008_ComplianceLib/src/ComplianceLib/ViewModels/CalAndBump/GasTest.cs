/*
 * Backs the gas test screen, which offers bump test, calibration and fresh air calibration for the
 * connected device. Each command blocks re-entry with `isExecuting`, stores its flow in `_action`
 * and passes it to `WaitForFreshAirFlush`. That method runs the flow at once, or, on an enforcer
 * that is still flushing, after a busy popup waits for the flush to end. The flows set up the
 * shared `CommonDevice.Globals.CurrentGasTest` operation on the main thread and then load the
 * bottle selection or bottle check view. `Open` reports device health and a ping to the cloud, and
 * on an enforcer it subscribes to sensor and fault events, which `Close` removes again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using CommonComms;
using CommonDevice;
using ComplianceCloud;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using ComplianceLib.Popups;
using ComplianceLib.ViewModels.Menu;
using Compliance.Data;
using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.Popups;
using Language.ResX;
using UIBits;
using USBComms;
using Thread = System.Threading.Thread;
namespace ComplianceLib.ViewModels.CalAndBump
{
    public class GasTest : BaseViewWithBackModel
    {
        public Command Bump { get; set; }
        public Command Calibrate { get; set; }
        public Command FreshAir { get; set; }
        public Command Menu { get; set; }
        /// <summary>
        /// Lets the cancel callback of the flush wait popup stop the polling loop. Because an
        /// `AutoResetEvent` stays signalled until a wait consumes it, a stale signal is cleared at
        /// the start of each wait.
        /// </summary>
        private AutoResetEvent _cancelWait = new AutoResetEvent(false);

        /// <summary>
        /// Re-entry guard shared by every command. It is set when a flow starts and cleared only
        /// when a flow gives up or when `Open` runs again. After a successful navigation it stays
        /// set until the view is reopened.
        /// </summary>
        private bool isExecuting;

        public GasTest()
        {
            Title = AppResources.GasTest;
            MenuButtonImage = ImageFactory.Instance.GetImage("UIBits.Assets.Menu-icon.png");

            // The command has no can-execute predicate, so `CanExecute` returns true here.
            Menu = new Command(() =>
            {
                if (Menu.CanExecute(null))
                {
                    _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuPassword>());
                }
            });

            // On an enforcer, the valves and pump are switched off before leaving so that no gas
            // keeps flowing once this screen is gone.
            Exit = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }

                isExecuting = true;

                if (ComplianceData.Globals.IsEnforcer)
                {
                    PingEnforcer.Instance.SwitchOffValvesAndPump();
                }

                LoadHomeView();
            });

            // Behaves like Exit, but after going home it reopens the menu for any access level
            // above User, with items for that level.
            Back = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }

                isExecuting = true;

                if (ComplianceData.Globals.IsEnforcer)
                {
                    PingEnforcer.Instance.SwitchOffValvesAndPump();
                }

                LoadHomeView(false);

                if (ComplianceData.Globals.AccessLevel != Password.PasswordUses.User)
                {
                    var menuItems = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                    _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), menuItems);
                }
            });

            // Like the other two flows, the work runs through `_action` so that
            // `WaitForFreshAirFlush` can defer it until after a flush.
            Bump = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }

                isExecuting = true;

                _action = DoBump;

                if (!WaitForFreshAirFlush())
                {
                    isExecuting = false;
                    return;
                }
            },
            () =>
            {
                // Bump and fresh air are blocked only by the fault check. Their execute handlers
                // rely on `isExecuting` instead of the predicate.
                if (NotOKToCalibrate)
                {
                    return false;
                }
                return true;
            });

            Calibrate = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }

                isExecuting = true;

                _action = DoCalibrate;

                if (!WaitForFreshAirFlush())
                {
                    isExecuting = false;
                    return;
                }
            },
            () =>
            {
                if (NotOKToCalibrate)
                {
                    return false;
                }
                // Calibration also needs no flow in progress, plus either an enforcer or Service,
                // Setup or Factory access. For example, a non-enforcer at User level can bump but
                // cannot calibrate.
                return (!isExecuting && (IsEnforcer || ComplianceData.Globals.AccessLevel == Password.PasswordUses.Service || ComplianceData.Globals.AccessLevel == Password.PasswordUses.Setup || ComplianceData.Globals.AccessLevel == Password.PasswordUses.Factory));
            });

            FreshAir = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }

                isExecuting = true;

                _action = DoFreshAir;

                if (!WaitForFreshAirFlush())
                {
                    isExecuting = false;
                    return;
                }
            },
            () =>
            {
                if (NotOKToCalibrate)
                {
                    return false;
                }
                return true;
            });
        }

        /// <summary>
        /// Runs on the main thread because it loads views and changes the shared operation that
        /// those views read.
        /// </summary>
        private void DoFreshAir()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                // A non-enforcer gets a new operation each time. An enforcer reuses the existing
                // `CurrentGasTest`, which must already be set, and keeps its `DoZeroCal` value.
                if (!ComplianceData.Globals.IsEnforcer)
                {
                    CommonDevice.Globals.CurrentGasTest = new GasTestOperation { IsBump = false, IsFactory = ComplianceData.Globals.IsFactoryAccess };
                    CommonDevice.Globals.CurrentGasTest.DoZeroCal = false;
                }

                // Sets up a fresh-air-only calibration: results are cleared, both spans are off
                // and the first step is FreshAir.
                CommonDevice.Globals.CurrentGasTest.IsBump = false;
                CommonDevice.Globals.CurrentGasTest.ResetResults();
                CommonDevice.Globals.CurrentGasTest.DoFreshAirCal = true;
                CommonDevice.Globals.CurrentGasTest.DoSpan1Cal = false;
                CommonDevice.Globals.CurrentGasTest.DoSpan2Cal = false;
                CommonDevice.Globals.CurrentGasTest.CalStep = CalSteps.FreshAir;

                // If the setup has not loaded yet or is null, the enforcer falls back to the
                // bottle confirm view just as a non-enforcer does.
                if (ComplianceData.Globals.IsEnforcer && enforcerSetup != null && enforcerSetup.FreshAirPressureSensorFitted)
                {
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.BottleCheck>());
                }
                else
                {
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.GasBottleConfirm>());
                }
            });
        }

        /// <summary>
        /// Posts the device health summary and then a unit ping to the cloud. Both calls are
        /// synchronous and happen inside `Open`. Nothing is sent when no device is connected.
        /// </summary>
        public void SendToCompliance()
        {
            if (CommonDevice.Globals.CurrentDevice == null)
            {
                return;
            }

            // The provider is pointed at the current device before any getter runs, so every score
            // below is read from that device.
            CommonDevice.Globals.CurrentDevice.HealthProvider.Device = CommonDevice.Globals.CurrentDevice;
            // The total is capped at 10 and inverted. A total of 3 gives a health of 7, and a
            // total of 14 is capped to 10 and gives 0.
            var score = CommonDevice.Globals.CurrentDevice.HealthProvider.GetTotalHealth();
            if (score > 10) score = 10;
            var health = 10 - score;
            Log.Error("HEALTH", health.ToString());

            var healthData = new HealthData
            {
                DeviceType = CommonDevice.Globals.CurrentDevice.DeviceType,
                DeviceModel = CommonDevice.Globals.CurrentDevice.DeviceModel,
                ReaderUID = ComplianceData.Globals.Config.DeviceUID,
                SerialNumber = CommonDevice.Globals.CurrentDevice.SerialNumber,
                PCB = CommonDevice.Globals.CurrentDevice.HealthProvider.GetPCBHealth(),
                Pump = CommonDevice.Globals.CurrentDevice.HealthProvider.GetPumpHealth(),
                Sensor1 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(0),
                Sensor2 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(1),
                Sensor3 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(2),
                Sensor4 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(3),
                Sensor5 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(4),
                Sensor6 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(5),
                Sensor7 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(6),
                Sensor8 = CommonDevice.Globals.CurrentDevice.HealthProvider.GetSensorHealth(7),
                Total = health,
                Age = CommonDevice.Globals.CurrentDevice.HealthProvider.GetMonitorAgeHealth(),
                Battery = CommonDevice.Globals.CurrentDevice.HealthProvider.GetBatteryHealth(),
                Bump = CommonDevice.Globals.CurrentDevice.HealthProvider.GetBumpHealth(),
                Calibration = CommonDevice.Globals.CurrentDevice.HealthProvider.GetCalibrationHealth(false),
                TimeStamp = DateTime.Now.ToTimeStamp()
            };

            healthData.AddHash();
            var communicator = new ComplianceCloud.Communicator();
            // A failed health post is only logged, so the ping below is still sent.
            try
            {
                communicator.Send<HealthResponse>("/Units/Health", healthData);
            }
            catch (Exception ex)
            {
                Log.Error("FUCK", ex, "SendToCompliance");
            }

            // The ping is built from a snapshot message read from the device.
            var s = DeviceIdentification.GetDeviceMessage<Snapshot0>(CommonDevice.Globals.CurrentDevice);
            var pingData = new UnitPingData
            {
                DeviceType = CommonDevice.Globals.CurrentDevice.DeviceType,
                DeviceModel = CommonDevice.Globals.CurrentDevice.DeviceModel,
                InAlarm = (s.Compliance.Compliance & 0x20) == 0,
                UnitUID = "",
                InCompliance = s.Compliance.Compliance == 0xFFFFFFFF,
                ReaderUID = ComplianceData.Globals.Config.DeviceUID,
                SerialNumber = CommonDevice.Globals.CurrentDevice.SerialNumber,
                User = s.UserID.Setting
            };
            pingData.AddHash();
            var pingCommunicator = new ComplianceCloud.Communicator();
            try
            {
                // Errors from the ping are ignored, so a network failure never stops the screen
                // from opening.
                pingCommunicator.Send<UnitPingResponse>("/Units/PingUnit", pingData);
            }
            catch { }
        }

        /// <summary>
        /// The enforcer reuses its existing operation with every calibration flag off and goes
        /// straight to the bottle check. It does not run the bottle definition check that the
        /// non-enforcer path uses.
        /// </summary>
        private void DoBump()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                if (ComplianceData.Globals.IsEnforcer)
                {
                    CommonDevice.Globals.CurrentGasTest.IsBump = true;
                    CommonDevice.Globals.CurrentGasTest.DoFreshAirCal = false;
                    CommonDevice.Globals.CurrentGasTest.DoSpan1Cal = false;
                    CommonDevice.Globals.CurrentGasTest.DoSpan2Cal = false;
                    CommonDevice.Globals.CurrentGasTest.DoZeroCal = false;
                    CommonDevice.Globals.CurrentGasTest.ResetResults();

                    // `NextBottleIndex(true)` returns false when no sensor needs a bottle. The
                    // user is then told, and the guard is released so that another command can
                    // run.
                    if (!CommonDevice.Globals.CurrentGasTest.NextBottleIndex(true))
                    {
                        UserAlerts.AlertUserWait(AppResources.NoSensorsToTest);
                        isExecuting = false;
                    }
                    else
                    {
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.BottleCheck>());
                    }
                }
                else
                {
                    // A non-enforcer starts a new bump operation and picks a bottle, but only once
                    // bottles are confirmed as defined.
                    CommonDevice.Globals.CurrentGasTest = new GasTestOperation { IsBump = true, IsFactory = ComplianceData.Globals.IsFactoryAccess };
                    if (await CheckGasBottlesDefined(AppResources.BumpTest))
                    {
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>());
                    }
                    else
                    {
                        isExecuting = false;
                    }
                }
            });
        }

        /// <summary>
        /// Like the fresh air flow, but span 1 is also turned on, and the bottle definition check
        /// comes before any navigation.
        /// </summary>
        private void DoCalibrate()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                // Only the new non-enforcer operation has `DoZeroCal` cleared. An enforcer keeps
                // whatever value its current operation holds.
                if (!ComplianceData.Globals.IsEnforcer)
                {
                    CommonDevice.Globals.CurrentGasTest = new GasTestOperation { IsBump = false, IsFactory = ComplianceData.Globals.IsFactoryAccess };
                    CommonDevice.Globals.CurrentGasTest.DoZeroCal = false;
                }

                CommonDevice.Globals.CurrentGasTest.IsBump = false;
                CommonDevice.Globals.CurrentGasTest.ResetResults();
                CommonDevice.Globals.CurrentGasTest.DoFreshAirCal = true;
                CommonDevice.Globals.CurrentGasTest.DoSpan1Cal = true;
                CommonDevice.Globals.CurrentGasTest.DoSpan2Cal = false;
                CommonDevice.Globals.CurrentGasTest.CalStep = CalSteps.FreshAir;

                // If the check fails, the guard is released and the view stays where it is.
                if (await CheckGasBottlesDefined(AppResources.Calibration))
                {
                    if (ComplianceData.Globals.IsEnforcer)
                    {
                        if (!CommonDevice.Globals.CurrentGasTest.NextBottleIndex(true))
                        {
                            UserAlerts.AlertUserWait(AppResources.NoSensorsToTest);
                            isExecuting = false;
                        }
                        else
                        {
                            _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.BottleCheck>());
                        }
                    }
                    else
                    {
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>());
                    }
                }
                else
                {
                    isExecuting = false;
                }
            });
        }


        /// <summary>
        /// Runs `_action` now, or on an enforcer that is still flushing, after a cancellable busy
        /// popup. It returns before the popup finishes, so callers must not expect the action to
        /// have run when it returns.
        /// </summary>
        public bool WaitForFreshAirFlush()
        {
            // A device that is not an enforcer has no flush to wait for.
            if (!ComplianceData.Globals.IsEnforcer)
            {
                _action();
                return true;
            }

            if (PingEnforcer.Instance.IsFreshAirFlushing)
            {
                Log.Debug("Wait for previous fresh air flush");

                ComplianceLib.Popups.Busy.ShowBusy(AppResources.FreshAirFlush,
                                                   AppResources.WaitForFreshAirFlush,
                                                   (obj, progress) => {
                                                      // A 1 ms wait consumes any signal left by an earlier
                                                      // cancel, so an old cancel cannot end this wait at
                                                      // once.
                                                      _cancelWait.WaitOne(1);
                                                      while (PingEnforcer.Instance.IsFreshAirFlushing)
                                                      {
                                                          progress.Report(PingEnforcer.Instance.FreshAirFlushProgress);

                                                          // Progress is polled and reported every 500 ms. A
                                                          // cancel signal makes the worker return false and
                                                          // stop waiting.
                                                          if (_cancelWait.WaitOne(500))
                                                          {
                                                              return false;
                                                          }
                                                      }

                                                      return true;
                                                   },
                                                   (obj) => {
                                                      Log.Debug("Wait for previous fresh air flush - complete");
                                                      // On success, the stored flow runs only after the
                                                      // flush has finished.
                                                      _action();
                                                   },
                                                   (obj) => {
                                                      Log.Debug("Wait for previous fresh air flush - failed");
                                                      // Only the failure callback releases the guard. The
                                                      // cancel callback just signals the worker loop.
                                                      isExecuting = false;
                                                   },
                                                   (obj) => {
                                                      Log.Debug("Wait for previous fresh air flush - cancelled");
                                                      // This wakes the worker at its next 500 ms wait, and
                                                      // the worker then returns false.
                                                      _cancelWait.Set();
                                                   },
                                                   this);

                return true;
            }

            _action();
            return true;
        }

        /// <summary>
        /// Set by each command just before `WaitForFreshAirFlush`. Because `isExecuting` blocks a
        /// second command, it is not replaced while a flush wait is pending.
        /// </summary>
        private Action _action;

        private ImageSource _MenuButtonImage;
        public ImageSource MenuButtonImage
        {
            get
            {
                return _MenuButtonImage;
            }
            set
            {
                SetProperty(ref _MenuButtonImage, value, "MenuButtonImage");
            }
        }


        private bool _IsEnforcer;
        /// <summary>
        /// Set only in `Open`, from the global enforcer flag. It drives the can-execute predicates
        /// and `NotOKToCalibrate`, while the flows read the global flag directly.
        /// </summary>
        public bool IsEnforcer
        {
            get
            {
                return _IsEnforcer;
            }
            set
            {
                SetProperty(ref _IsEnforcer, value, "IsEnforcer");
            }
        }

        private bool _NotokToCalibrate;
        /// <summary>
        /// Computed on each read, so bindings only see changes when `Open` or a fault event raises
        /// its change notification. It is always false on a non-enforcer.
        /// </summary>
        public bool NotOKToCalibrate
        {
            get
            {
                if (IsEnforcer)
                {
                    if (FaultMonitor.Instance.OKToCalibrate) return false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The pump status is checked first and then the valve status. The text each check returns
        /// is appended to the cannot-calibrate message, and an unknown error is reported if neither
        /// check reports a problem.
        /// </summary>
        public string NotOKToCalibrateMessage
        {
            get
            {
                if (NotOKToCalibrate)
                {
                    string sensors;
                    if (FaultMonitor.Instance.GetPumpStatus(out sensors))
                    {
                        return AppResources.CannotCalibrate + sensors;
                    }
                    if (FaultMonitor.Instance.GetValveStatus(out sensors))
                    {
                        return AppResources.CannotCalibrate + sensors;
                    }
                    return AppResources.CannotCalibrate + string.Format(AppResources.UnknownError, "");
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Loaded in `Open` on an enforcer. Until the load finishes it is null, and the fresh air
        /// flow treats null as no pressure sensor fitted.
        /// </summary>
        private EnforcerSetup enforcerSetup;


        /// <summary>
        /// Cleared by `Close` and by a lid event. `Open` checks it after its await, so a view
        /// closed during setup loading does not subscribe to events.
        /// </summary>
        bool _isOpen = false;
        /// <summary>
        /// The method is `async void`, so the caller does not wait for the enforcer setup load. The
        /// guard is cleared first so that a flow left running when the view was last shown cannot
        /// block the commands.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            isExecuting = false;

            _isOpen = true;

            // Runs before the enforcer setup is loaded, so opening the screen waits on both cloud
            // posts.
            SendToCompliance();

            if (ComplianceData.Globals.IsEnforcer)
            {
                ShowTitleWithBack = false;
                ShowTitleWithMenu = true;

                // While this await is pending, `Close` may run. The check below stops the
                // subscriptions, which `Close` would otherwise never remove.
                enforcerSetup = await EnforcerSetup.Load();

                if (!_isOpen)
                {
                    return;
                }

                IsEnforcer = true;
                // Events are subscribed only on an enforcer, which matches the condition `Close`
                // uses to unsubscribe.
                PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
                FaultMonitor.Instance.Fault += Instance_Fault;
            }
            else
            {
                IsEnforcer = false;
                ShowTitleWithBack = true;
                ShowTitleWithMenu = false;
            }


            // `NotOKToCalibrate` and the command predicates depend on `IsEnforcer`, which changed
            // above, so they are re-evaluated here.
            OnPropertyChanged(nameof(NotOKToCalibrate));
            OnPropertyChanged(nameof(NotOKToCalibrateMessage));
            Calibrate.ChangeCanExecute();
            Bump.ChangeCanExecute();
            FreshAir.ChangeCanExecute();
        }

        /// <summary>
        /// Fault events may arrive off the UI thread, so the refresh is posted to the main thread.
        /// </summary>
        void Instance_Fault(bool fault, ActiveFault af)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(nameof(NotOKToCalibrate));
                OnPropertyChanged(nameof(NotOKToCalibrateMessage));
                Calibrate.ChangeCanExecute();
                Bump.ChangeCanExecute();
                FreshAir.ChangeCanExecute();
            });
        }

        /// <summary>
        /// `_isOpen` is cleared first so that a pending `Open` stops after its await and a late lid
        /// event is ignored.
        /// </summary>
        public override void Close()
        {
            _isOpen = false;

            if (ComplianceData.Globals.IsEnforcer)
            {
                PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
                FaultMonitor.Instance.Fault -= Instance_Fault;
            }

            base.Close();
        }

        /// <summary>
        /// When the sensor update reports the lid state as false while the view is open, gas output
        /// is switched off and the view goes home.
        /// </summary>
        void Instance_EnforcerSensorUpdate(EnforcerSensorStatus s)
        {
            if ((!s.State.Lid))
            {
                if (_isOpen)
                {
                    // The flag is cleared at once on the event thread, so repeated updates before
                    // the main thread runs trigger only one shutdown.
                    _isOpen = false;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        PingEnforcer.Instance.SwitchOffValvesAndPump();
                        LoadHomeView();
                    });
                }
            }
        }


        private bool _ShowTitleWithBack;
        public bool ShowTitleWithBack
        {
            get
            {
                return _ShowTitleWithBack;
            }
            set
            {
                SetProperty(ref _ShowTitleWithBack, value);
            }
        }


        private bool _ShowTitleWithMenu;
        public bool ShowTitleWithMenu
        {
            get
            {
                return _ShowTitleWithMenu;
            }
            set
            {
                SetProperty(ref _ShowTitleWithMenu, value);
            }
        }


        /// <summary>
        /// Delegates to the shared helper, passing this view model and its page container. The
        /// title names the test in whatever the helper shows.
        /// </summary>
        private async Task<bool> CheckGasBottlesDefined(string title)
        {
            return await ComplianceLib.Helpers.GasBottles.CheckGasBottlesDefined(title, _pageContainer, this);
        }
    }
}
