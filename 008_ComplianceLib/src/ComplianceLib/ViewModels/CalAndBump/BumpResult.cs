/*
 * Shows the outcome of a bump test as one pass/fail row per sensor, built from the current gas
 * test's bump results and the current device's sensor slots. It also offers commands to go home,
 * go back, bump again or start a calibration. Open rebuilds the rows and logs an event for each
 * one. It then sets which buttons show, and either starts a 10-second timer that moves to the gas
 * test view or, in enforcer mode, loads the enforcer setup and starts a fresh air flush. The
 * _isOpen flag is shared by the four commands, Close and that timer: each command clears it, so
 * the pending timer does not load a second view. BumpResultInfo holds one row and turns its bool
 * into text and a colour.
 */
using Compliance.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class BumpResult : BaseViewWithBackModel
    {
        private bool _ShowBumpMore;
        private bool _ShowCalibrate;
        /// <summary>
        /// True from the end of Open until any command or Close clears it; the 10-second timer only
        /// navigates while it is still true.
        /// </summary>
        private bool _isOpen;

        /// <summary>
        /// Null means the rows have not been built; Open sets it to null so BuildResults rebuilds
        /// them on every visit.
        /// </summary>
        private System.Collections.Generic.List<BumpResultInfo> _results;

        public BumpResult()
        {
            Title = Language.ResX.AppResources.BumpTestResults;
            Exit = new Command(() =>
            {
                _isOpen = false;
                LoadHomeView(true);
            });
            Back = new Command(() =>
            {
                _isOpen = false;
                // In enforcer mode Back returns home; otherwise it returns to bottle selection,
                // passing this view model as page data.
                if (CommonDevice.Globals.CurrentGasTest.IsEnforcer)
                    LoadHomeView(true);
                else
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), this);
            });
            BumpOther = new Command(() =>
            {
                _isOpen = false;
                // Keeps the existing gas test object but turns it back into a bump and clears its
                // results before a bottle is chosen.
                CommonDevice.Globals.CurrentGasTest.IsBump = true;
                CommonDevice.Globals.CurrentGasTest.ResetResults();
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), this);
            });
            Calibrate = new Command(() =>
            {
                _isOpen = false;
                // Outside enforcer mode a new GasTestOperation replaces the global one, so earlier
                // bump results and flags are not carried over; in enforcer mode the existing
                // operation is reused and reconfigured.
                if (!ComplianceData.Globals.IsEnforcer)
                {
                    CommonDevice.Globals.CurrentGasTest = new CommonDevice.GasTestOperation()
                    {
                        IsBump = false,
                        IsFactory = ComplianceData.Globals.IsFactoryAccess
                    };
                    CommonDevice.Globals.CurrentGasTest.DoZeroCal = false;
                }
                // Both modes end up with a calibration of fresh air plus the first span only,
                // starting at the fresh air step.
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
                    // If NextBottleIndex(true) reports false, the user is told there are no
                    // sensors to test and the view stays where it is.
                    if (!CommonDevice.Globals.CurrentGasTest.NextBottleIndex(true))
                        Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.NoSensorsToTest);
                    else
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasBottleConfirm>());
                }
            });
                  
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

        /// <summary>
        /// The method is async void, so the caller does not wait; the visibility flags, _isOpen and
        /// the timer are only set after BuildResults has finished logging every row.
        /// </summary>
        public override async void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            _results = null;
            await BuildResults();
            // An empty property name tells bindings that every property changed, so Title, Results
            // and the flags all refresh.
            OnPropertyChanged(string.Empty);
            // Calibrate shows for any access level other than User, or in enforcer mode; bumping
            // more is hidden in enforcer mode.
            ShowCalibrate = ComplianceData.Globals.AccessLevel != ComplianceData.Password.PasswordUses.User || CommonDevice.Globals.CurrentGasTest.IsEnforcer;
            ShowBumpMore = !CommonDevice.Globals.CurrentGasTest.IsEnforcer;

            _isOpen = true;
            if (!CommonDevice.Globals.CurrentGasTest.IsEnforcer)
            {
                // The callback returns false, so it fires once, 10 seconds after Open; it moves to
                // the gas test view only if no command or Close has cleared _isOpen.
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 10), () =>
                    {
                        if (_isOpen)
                        {
                            _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>());
                        }
                        return false;
                    });
            }
            else
            {
                // If no setup loads, the flush time falls back to 10.
                var setup = await Compliance.Data.EnforcerSetup.Load();
                USBComms.PingEnforcer.Instance.FreshAirFlush(setup?.FinalFlushTime ?? 10);
            }
        }

        /// <summary>
        /// Each non-null result record is checked against every sensor slot of the current device.
        /// A row is added only when the slot has a config, a type above zero, a known definition
        /// and its bit set in SensorMap. Pass or fail comes from the same bit in Result. For
        /// example, SensorMap 0x05 and Result 0x01 give slot 0 Pass, slot 2 Fail, and no row for
        /// slot 1. Event log writes are awaited one at a time.
        /// </summary>
        async System.Threading.Tasks.Task BuildResults()
        {
            if (_results == null)
            {
                _results = new System.Collections.Generic.List<BumpResultInfo>();
                int sensor = 0;
                foreach(var result in CommonDevice.Globals.CurrentGasTest.BumpResult)
                {
                    if (result == null)
                        continue;
                    ComplianceDebug.Log.Debug("Bump result sensor map " + result.SensorMap.ToString("X2"));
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
                                // Bit n of SensorMap marks slot n as tested; slot 3 tests mask
                                // 0x08.
                                if ((result.SensorMap & (0x01 << sensor)) != 0)
                                {
                                    string sensorLabel = sensorDef.Label;
                                    if (sensorDef is ComplianceInterfaces.IGasSensorDefinition)
                                    {
                                        // Gas sensor definitions get the configured gas name in
                                        // brackets after the label.
                                        sensorLabel += " (" + sensorConfig.GasName + ")"; 
                                    }

                                    var r = new BumpResultInfo();
                                    // Numbers shown to the user are 1-based, so slot 0 appears as
                                    // "1".
                                    r.Number = (sensor + 1).ToString();
                                    r.Label = sensorLabel;
                                    r.Result = (result.Result & (0x01 << sensor)) != 0;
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
                        // Counts every slot, including skipped ones, so the bit index stays equal
                        // to the slot position.
                        sensor++;
                    }
                }
            }
            // Raised even when the rows were already built and nothing changed.
            OnPropertyChanged(nameof(Results));
        }

        public System.Collections.Generic.List<BumpResultInfo> Results { get => _results; set => _results = value; }
    }

    /// <summary>
    /// ResultText and ResultColour are worked out from Result on each read and raise no change
    /// notification of their own.
    /// </summary>
    public class BumpResultInfo
    {
        public string Number { get; set; }
        public string Label { get; set; }
        public bool Result { get; set; }

        public string ResultText
        {
            get
            {
                return Result ? Language.ResX.AppResources.Pass : Language.ResX.AppResources.Fail;
            }
        }

        public Color ResultColour
        {
            get
            {
                return Result ? Color.Green : Color.Red;
            }
        }
    }
}
