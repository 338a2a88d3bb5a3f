/*
 * Shows bump results like BumpResult, but reads CalControl2Results, where SpanChannels selects the
 * sensors and SpanResultMap gives pass or fail. Every command returns early unless _isOpen is set
 * and clears it first, so only one command acts per visit. Calibrate stores DoCalibrate in _action
 * and hands it to WaitForFreshAirFlush, which in enforcer mode shows a busy popup until any
 * running flush ends before invoking it. In enforcer mode Open starts a flush and, after 3
 * seconds, either calibrates (when the setup asks for it and a row failed) or exits.
 * _openGeneration stops timers from an earlier visit from acting. CalDone shows a finished
 * calibration, returns to the gas test after 3 seconds and, in enforcer mode, goes home when a
 * sensor update reports Lid false.
 */
using Compliance.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class BumpResult2 : BaseViewWithBackModel
    {
        private bool _ShowBumpMore;
        private bool _ShowCalibrate;
        private bool _isOpen;
        /// <summary>
        /// Incremented on each Open; each timer captures the value and acts only if it is still
        /// current. Example: open (1), leave, reopen (2) within 10 seconds; the first timer sees 1
        /// != 2 and does nothing.
        /// </summary>
        int _openGeneration;

        /// <summary>
        /// Work to run once any fresh air flush wait is over; Calibrate sets it before calling
        /// WaitForFreshAirFlush, which invokes it.
        /// </summary>
        private System.Action _action;

        private System.Collections.Generic.List<BumpResultInfo> _results;

        public BumpResult2()
        {
            Title = Language.ResX.AppResources.BumpTestResults;
            Exit = new Command(() =>
            {
                // After the first command clears _isOpen, further taps and the timers do nothing
                // until Open runs again.
                if (!_isOpen)
                    return;
                _isOpen = false;
                LoadHomeView(true);
            });
            Back = new Command(() =>
            {
                if (!_isOpen)
                    return;
                _isOpen = false;
                if (CommonDevice.Globals.CurrentGasTest.IsEnforcer)
                    LoadHomeView(true);
                else
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), this);
            });
            BumpOther = new Command(() =>
            {
                if (!_isOpen)
                    return;
                _isOpen = false;
                CommonDevice.Globals.CurrentGasTest.IsBump = true;
                // Clears every calibration step so that the next run through bottle selection is a
                // bump only.
                CommonDevice.Globals.CurrentGasTest.DoFreshAirCal = false;
                CommonDevice.Globals.CurrentGasTest.DoSpan1Cal = false;
                CommonDevice.Globals.CurrentGasTest.DoSpan2Cal = false;
                CommonDevice.Globals.CurrentGasTest.DoZeroCal = false;
                CommonDevice.Globals.CurrentGasTest.ResetResults();
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), this);
            });
            Calibrate = new Command(() =>
            {
                if (!_isOpen)
                    return;
                _isOpen = false;
                //User wants to calibrate.
                _action = DoCalibrate;
                // _isOpen is set again only when WaitForFreshAirFlush reports false, so the
                // commands respond once more.
                if (!WaitForFreshAirFlush())
                    _isOpen = true;
            });
                  
        }
        /// <summary>
        /// Auto-reset event set by the busy popup's cancel callback and polled by its wait loop.
        /// </summary>
        private System.Threading.AutoResetEvent _cancelWait = new System.Threading.AutoResetEvent(false);

        /// <summary>
        /// Posts the calibration setup to the main thread through BeginInvokeOnMainThread,
        /// whichever path invokes it. The setup matches BumpResult's Calibrate, but in enforcer
        /// mode it moves on to BottleCheck.
        /// </summary>
        private void DoCalibrate()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (!ComplianceData.Globals.IsEnforcer)
                {
                    CommonDevice.Globals.CurrentGasTest = new CommonDevice.GasTestOperation()
                    {
                        IsBump = false,
                        IsFactory = ComplianceData.Globals.IsFactoryAccess
                    };
                    CommonDevice.Globals.CurrentGasTest.DoZeroCal = false;
                }
                CommonDevice.Globals.CurrentGasTest.ResetResults();
                CommonDevice.Globals.CurrentGasTest.IsBump = false;
                CommonDevice.Globals.CurrentGasTest.DoFreshAirCal = true;
                CommonDevice.Globals.CurrentGasTest.DoSpan1Cal = true;
                CommonDevice.Globals.CurrentGasTest.DoSpan2Cal = false;
                CommonDevice.Globals.CurrentGasTest.CalStep = CommonDevice.CalSteps.FreshAir;
                if (!ComplianceData.Globals.IsEnforcer)
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), this);
                else
                {
                    if (!CommonDevice.Globals.CurrentGasTest.NextBottleIndex(true))
                        Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.NoSensorsToTest);
                    else
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.BottleCheck>());
                }
            });
        }

        /// <summary>
        /// Outside enforcer mode, or when no flush is running, _action runs at once. Otherwise a
        /// busy popup's worker reports flush progress every 500 ms until flushing stops (returns
        /// true) or the cancel event is set (returns false). The callback that logs completion runs
        /// _action, and the one that logs failure sets _isOpen again.
        /// </summary>
        public bool WaitForFreshAirFlush()
        {
            if (!ComplianceData.Globals.IsEnforcer)
            {
                //Not enforcer, is fine.
                _action.Invoke();
                return true;
            }

            if (USBComms.PingEnforcer.Instance.IsFreshAirFlushing)
            {
                ComplianceDebug.Log.Debug("Wait for previous fresh air flush");
                ComplianceLib.Popups.Busy.ShowBusy(Language.ResX.AppResources.FreshAirFlush,
                Language.ResX.AppResources.WaitForFreshAirFlush, (obj, progress) =>
                {
                    // Waiting 1 ms on an auto-reset event consumes any signal left over, so a
                    // stale cancel cannot end this wait at once.
                    _cancelWait.WaitOne(1);  //Reset only, can never be set at this time
                    while (USBComms.PingEnforcer.Instance.IsFreshAirFlushing)
                    {
                        progress.Report(USBComms.PingEnforcer.Instance.FreshAirFlushProgress);
                        // The 500 ms wait is both the polling delay and the cancel check: true
                        // means the cancel callback signalled.
                        if (_cancelWait.WaitOne(500))
                            return false;   //Cancelled
                    }
                    return true;
                }, (obj) =>
                {
                    ComplianceDebug.Log.Debug("Wait for previous fresh air flush - complete");
                    _action.Invoke();
                }, (obj) =>
                {
                    ComplianceDebug.Log.Debug("Wait for previous fresh air flush - failed");
                    _isOpen = true;
                }, (obj) =>
                {
                    ComplianceDebug.Log.Debug("Wait for previous fresh air flush - cancelled");
                    // Signalling the event wakes the worker loop, which then returns false.
                    _cancelWait.Set();
                }, this);
                return true;
            }
            _action.Invoke();
            return true;

        }

        public Command BumpOther { get; set;  }
        
        public Command Calibrate { get; set; }

        public bool ShowBumpMore
        {
            get
            {
                return _ShowBumpMore;
            }
            set
            {
                SetProperty(ref _ShowBumpMore,value);
            }
        }

        public bool ShowCalibrate
        {
            get
            {
                return _ShowCalibrate;
            }
            set
            {
                SetProperty(ref _ShowCalibrate, value);
            }
        }

        public override void Close()
        {
            _isOpen = false;
            base.Close();
        }

        public override async void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            _results = null;
            await BuildResults();
            OnPropertyChanged(string.Empty);
            ShowCalibrate = ComplianceData.Globals.AccessLevel != ComplianceData.Password.PasswordUses.User || CommonDevice.Globals.CurrentGasTest.IsEnforcer;
            ShowBumpMore = !CommonDevice.Globals.CurrentGasTest.IsEnforcer;

            _isOpen = true;
            // Taken after _isOpen is set, so both timers below compare against this visit's
            // number.
            int generation = ++_openGeneration;
            if (!CommonDevice.Globals.CurrentGasTest.IsEnforcer)
            {
                // Outside enforcer mode the remove-device prompt is hidden and the view leaves for
                // the gas test after 10 seconds.
                ShowRemoveDevice = false;
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 10), () =>
                    {
                        if (_isOpen && generation == _openGeneration)
                        {
                            _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());
                        }
                        return false;
                    });
            }
            else
            {
                ShowRemoveDevice = true;
                var setup = await Compliance.Data.EnforcerSetup.Load();
                USBComms.PingEnforcer.Instance.FreshAirFlush(setup?.FinalFlushTime ?? 10);
                // Three seconds after the flush starts, if this visit is still open and current,
                // the view leaves by itself through the commands, so their _isOpen guard applies.
                // Example: setup with AutoCalIfBumpFails and two rows, one Fail, leads to
                // Calibrate; a null setup always leads to Exit.
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 3), () =>
                {
                    if(_isOpen && generation == _openGeneration)
                    {
                        if (setup != null && setup.AutoCalIfBumpFails && AnyFails)
                            Calibrate.Execute(null);
                        else
                            Exit.Execute(null);
                    }

                    return false;
                });
            }
        }

        /// <summary>
        /// Same walk as BumpResult.BuildResults, but SpanChannels picks the slots and SpanResultMap
        /// gives the result. Example: SpanChannels 0x06 and SpanResultMap 0x02 give slot 1 Pass and
        /// slot 2 Fail. The "sensor map" log line prints SpanResultMap.
        /// </summary>
        async System.Threading.Tasks.Task BuildResults()
        {
            if (_results == null)
            {
                _results = new System.Collections.Generic.List<BumpResultInfo>();
                int sensor = 0;
                foreach(var result in CommonDevice.Globals.CurrentGasTest.CalControl2Results)
                {
                    if (result == null)
                        continue;
                    ComplianceDebug.Log.Debug("Bump result sensor map " + result.SpanResultMap.ToString("X2"));
                    sensor = 0;
                    foreach(var slot in CommonDevice.Globals.CurrentDevice.SensorSlots)
                    {
                        var sensorConfig = CommonDevice.SensorHelper.GetSlotCurrentSensor(CommonDevice.Globals.CurrentDevice, sensor);
                        if (sensorConfig == null)
                            ComplianceDebug.Log.Debug("No sensor config for sensor " + sensor.ToString());
                        else
                        if ((sensorConfig.SensorType> 0))
                        {
                            ComplianceDebug.Log.Debug("Sensor  " + sensor.ToString() + " has type " + sensorConfig.SensorType.ToString());
                            var sensorDef = CommonDevice.SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == (long)sensorConfig.SensorType);
                            if (sensorDef != null)
                            {
                                // Bit n of SpanChannels marks slot n as spanned; unset bits only
                                // produce a log line.
                                if ((result.SpanChannels & (0x01 << sensor)) != 0)
                                {
                                    string sensorLabel = sensorDef.Label;
                                    if (sensorDef is ComplianceInterfaces.IGasSensorDefinition)
                                    {
                                        sensorLabel += " (" + sensorConfig.GasName + ")"; 
                                    }

                                    var r = new BumpResultInfo();
                                    r.Number = (sensor + 1).ToString();
                                    r.Label = sensorLabel;
                                    r.Result = (result.SpanResultMap & (0x01 << sensor)) != 0;
                                    ComplianceDebug.Log.Debug("Add result for sensor " + sensor.ToString()+ " : "+sensorLabel);
                                    _results.Add(r);
                                    await Compliance.Data.EventLog.AddEvent(CommonDevice.Globals.CurrentDevice, ComplianceInterfaces.DateTimeExtensions.ToTimeStamp(DateTime.Now),
                                        Language.ResX.AppResources.BumpTest, r.Label + " " + r.ResultText, 0);
                                }
                                else
                                    ComplianceDebug.Log.Debug("No result for sensor " + sensor.ToString());
                            }
                            else
                                ComplianceDebug.Log.Debug("No sensor definition for sensor " + sensor.ToString());
                        }
                        else
                            ComplianceDebug.Log.Debug("No sensor type for sensor " + sensor.ToString());
                        // Counted for every slot, including skipped ones, so bit positions match
                        // slot positions.
                        sensor++;
                    }
                }
            }
            OnPropertyChanged(nameof(Results));
        }

        bool _ShowRemoveDevice;
        public bool ShowRemoveDevice
        {
            get
            {
                return _ShowRemoveDevice;
            }
            set
            {
                SetProperty(ref _ShowRemoveDevice, value);
            }
        }

        /// <summary>
        /// False when there are no rows, since Any on an empty list is false.
        /// </summary>
        public bool AnyFails
        {
            get
            {
                return Results.Any(f => !f.Result);
            }
        }

        public System.Collections.Generic.List<BumpResultInfo> Results { get => _results; set => _results = value; }
    }

    /// <summary>
    /// Open expects page_data to be a CalResultInfo; the cast throws for any other type.
    /// </summary>
    public class CalDone : BaseViewWithBackModel
    {
        public CalDone()
        {
            
            // The title is chosen once, at construction, from the gas test current at that moment.
            if (CommonDevice.Globals.CurrentGasTest.IsFactory)
                Title = Language.ResX.AppResources.FactoryCalibration;
            else
                Title = Language.ResX.AppResources.Calibration;
            Exit = new Command(() =>
                {
                    _isOpen = false;
                    LoadHomeView(true);
                });
            Back = new Command(() =>
                {
                    _isOpen = false;
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());
                });
            ViewCertificate = new Command(() =>
                {
                    _isOpen = false;
                    // FromList is set to false before the certificate is passed as page data to
                    // ShowCertificate.
                    _cert.FromList = false;
                    _pageContainer.LoadContent(new ComplianceLib.Views.Certificates.ShowCertificate(), _cert);
                });
        }

        public Command ViewCertificate { get; set; }

        CalResultInfo _results;
        ComplianceInterfaces.CalCertificatesInfo _cert;

        bool _isOpen;
        
        
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            _results = (CalResultInfo)page_data;
            _cert = _results.Certificate;
            // The subscription made here in enforcer mode is removed in Close under the same
            // check.
            if (ComplianceData.Globals.IsEnforcer)
                USBComms.PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
            _isOpen = true;
            // One-shot timer that moves to the gas test view after 3 seconds unless Close, a
            // command or a lid update cleared _isOpen first.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 3), () =>
                {
                    if (_isOpen)
                    {
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());  //Reset in 3 seconds
                    }
                    return false;
                });
        }

        public override void Close()
        {
            _isOpen = false;
            if (ComplianceData.Globals.IsEnforcer)
                USBComms.PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
            base.Close();
        }

        private void Instance_EnforcerSensorUpdate(USBComms.EnforcerSensorStatus s)
        {
            // The first update with Lid false while open clears _isOpen, so later updates and the
            // timer do nothing; navigation home is posted to the main thread.
            if(!s.State.Lid && _isOpen)
            {
                _isOpen = false;
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                {
                    LoadHomeView(true);
                });
            }
        }
    }
}
