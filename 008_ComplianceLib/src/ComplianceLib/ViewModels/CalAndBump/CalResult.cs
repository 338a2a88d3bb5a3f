/*
 * Shows per-sensor calibration results and decides whether the user may continue to the zero
 * results page. Results is built lazily from the current gas test's zero, span 1 and span 2 result
 * lists. It groups every step a sensor took part in into one CalResultSensor, with one point per
 * step, and sorts those points by step. Open clears the cached list and raises a change
 * notification for all properties, so bindings read Results again and it is rebuilt. Building it
 * also sets EnableNext and creates the CalResultInfo that the Next command passes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance.ViewModels;
using Compliance.Interfaces;
using Xamarin.Forms;
using CommonDevice;
using ComplianceLib.Views.CalAndBump;
using ComplianceInterfaces;
using ComplianceDebug;
using USBComms;
using Compliance.Data;
using ComplianceData;
using CommonComms;
using System.Diagnostics;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class CalResult : BaseViewWithBackModel
    {
        /// <summary>
        /// Changing this re-evaluates whether Next can execute.
        /// </summary>
        private bool _EnableNext;
        /// <summary>
        /// count_done counts, across every result step, each sensor that a result covered.
        /// count_defined adds the number of active sensors once for each result list that has any
        /// entries. Both are reset only when Results is rebuilt.
        /// </summary>
        private int count_done, count_defined;
        /// <summary>
        /// Only assigned while Results is being built. Until then, Next would pass null.
        /// </summary>
        private CalResultInfo CalResultInfo;

        List<CalResultSensor> _results;

        bool _ShowCalibrateOther;

        public Command Calibrate { get; set; }
        public Command Next { get; set; }

        public CalResult()
        {

            if (Globals.CurrentGasTest.IsFactory)
                Title = Language.ResX.AppResources.FactoryCalibration;
            else
                Title = Language.ResX.AppResources.Calibration;

            // Exit and Back both go to the home view.
            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });

            Back = new Command(() =>
            {
                LoadHomeView(true);
            });

            // Next is enabled only when every expected sensor and step combination produced a
            // result; see EnableNext.
            Next = new Command(
                () => { this._pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.ZeroResults>(), this.CalResultInfo); },
                () => { return this.EnableNext; }
            );

            // Starts another calibration by going to bottle selection for the current device.
            Calibrate = new Xamarin.Forms.Command(() =>
            {
                this._pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.SelectGasBottle>(), Globals.CurrentDevice);
            });


        }

        public bool EnableNext
        {
            get { return _EnableNext; }
            set
            {
                // ChangeCanExecute is raised only when SetProperty reports a changed value, so
                // bound buttons refresh only on an actual change.
                if (SetProperty(ref _EnableNext, value))
                    Next.ChangeCanExecute();
            }

        }

        public bool ShowCalibrateOther
        {
            get { return _ShowCalibrateOther; }
            set { SetProperty(ref _ShowCalibrateOther, value); }
        }

        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            // Dropping the cache makes the next read of Results rebuild it from the current gas
            // test.
            _results = null;

            ShowCalibrateOther = !Globals.CurrentGasTest.IsEnforcer;
            // An empty property name signals that all properties changed, which makes bindings
            // re-read Results.
            OnPropertyChanged(string.Empty);

            if (ComplianceData.Globals.IsEnforcer)
            {
                EnforcerSetup setup = await EnforcerSetup.Load();
                // The flush time falls back to 10 when the setup or its FinalFlushTime is null.
                PingEnforcer.Instance.FreshAirFlush(setup?.FinalFlushTime ?? 10);
            }
        }

        /// <summary>
        /// Counts slots whose current sensor has a type above zero. A slot without a sensor config
        /// is not counted.
        /// </summary>
        int CountActiveSensors()
        {
            // S follows the slot position and advances for every slot, matching the index that
            // GetSlotCurrentSensor expects.
            int S = 0;
            int Active = 0;
            foreach (ISensorSlot sb in Globals.CurrentDevice.SensorSlots)
            {
                if (SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, S)?.SensorType > 0)
                    Active++;

                S++;
            }

            return Active;

        }

        /// <summary>
        /// Adds one CalResultPoint per sensor that result covers. Sensors are keyed by slot index,
        /// so a second step for the same sensor updates the existing entry instead of adding a new
        /// one.
        /// </summary>
        void AddResult(CalBumpResult result, string label, CalSteps step)
        {
            int Sensor = 0;

            foreach (ISensorSlot sb in Globals.CurrentDevice.SensorSlots)
            {

                SensorConfig sensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, Sensor);
                if (sensorConfig != null && sensorConfig.SensorType > 0)
                {
                    SensorDefinition gasSensor = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == sensorConfig.SensorType);
                    if (gasSensor != null)
                    {
                        // Sensors whose bit is clear in SensorMap are not counted and get no
                        // point. This is what can leave count_done short of count_defined.
                        if ((result.Result.SensorMap & (1 << Sensor)) != 0)
                        {
                            count_done++;
                            Log.Debug("Sensor count done " + count_done.ToString() + " - 1 added due for " + sensorConfig.SensorNumber.ToString(), "AddResult");

                            string label_sensor = gasSensor.Label;
                            if (gasSensor is IGasSensorDefinition)
                                label_sensor += " (" + sensorConfig.GasName + ")";

                            // Get or create the entry for this slot. An existing entry gets the
                            // step label appended, for example "<ZeroAir>,<Span1>".
                            var sr = _results.FirstOrDefault(f => f.Sensor == Sensor);

                            if (sr == null)
                            {
                                sr = new CalResultSensor();
                                sr.Sensor = Sensor;
                                // Number is shown 1-based: slot 0 becomes "1".
                                sr.Number = (Sensor + 1).ToString();
                                sr.Label = label_sensor;
                                sr.CalibrationDone = label;
                                _results.Add(sr);
                            }
                            else
                                sr.CalibrationDone += "," + label;

                            // Looks for the start record whose Control equals the result's Control
                            // with bit 0 set (0x20 gives 0x21) and whose map includes this sensor.
                            CommonComms.BumpControl ResponseFactor = Globals.CurrentGasTest.BumpControlStarts.FirstOrDefault(f => f.Control == (result.Result.Control | 1) && (f.SensorMap & (1 << Sensor)) != 0);
                            if (ResponseFactor == null)
                                Log.Error("**** Failed to find cal_start ****", "AddResult");



                            // Valid comes from the sensor's bit in Result. Value and
                            // ResponseFactor come from the matching start record, or from the
                            // result with a factor of 100 when no start record is found.
                            sr.CalResultPoints.Add(new CalResultPoint
                            {
                                CalStep = step,
                                Valid = ((result.Result.Result & (1 << Sensor)) != 0),
                                Bottle = result.SelectedBottle,
                                PreCalValue = result.Result.GetReadConcentration(Sensor),
                                Value = ResponseFactor == null ? result.Result.GetSensorConcentration(Sensor) : ResponseFactor.GetSensorConcentration(Sensor),
                                ResponseFactor = ResponseFactor == null ? (ushort)100 : (ushort)ResponseFactor.GetSensorResponseFactor(Sensor),
                                ADC = result.Result.GetSensorADC(Sensor),
                                Temperature = result.Result.Temperature
                            });
                        }
                        else
                            Log.Debug("Sensor No result for " + sensorConfig.SensorNumber.ToString(), "AddResult");
                    }
                }

                Sensor++;
            }
        }

        public List<CalResultSensor> Results
        {
            get
            {

                // Built once per Open. Every later read returns the cached list.
                if (_results == null)
                {
                    count_done = 0;
                    count_defined = 0;

                    _results = new List<CalResultSensor>();

                    // Each non-empty step list expects every active sensor once. With 3 active
                    // sensors and zero plus span 1 results present, count_defined is 6.
                    if (Globals.CurrentGasTest.ZeroResult.Count > 0)
                        count_defined += CountActiveSensors();

                    foreach (CalBumpResult result in Globals.CurrentGasTest.ZeroResult)
                    {
                        Log.Debug("Zero results " + result.Result.SensorMap.ToString("X2"), "Results");
                        // A Control high nibble of 0x10 marks a fresh-air zero. Any other value is
                        // treated as a zero-air step.
                        AddResult(result, (result.Result.Control & 0xF0) == 0x10 ? Language.ResX.AppResources.FreshAir : Language.ResX.AppResources.ZeroAir, (result.Result.Control & 0xF0) == 0x10 ? CalSteps.FreshAir : CalSteps.Zero);
                    }


                    if (Globals.CurrentGasTest.Span1Result.Count > 0)
                        count_defined += CountActiveSensors();

                    foreach (CalBumpResult result in Globals.CurrentGasTest.Span1Result)
                    {
                        Log.Debug("Span 1 results " + result.Result.SensorMap.ToString("X2"), "Results");
                        AddResult(result, Language.ResX.AppResources.Span1, CalSteps.Span1);
                    }


                    if (Globals.CurrentGasTest.Span2Result.Count > 0)
                        count_defined += CountActiveSensors();


                    foreach (CalBumpResult result in Globals.CurrentGasTest.Span2Result)
                    {
                        Log.Debug("Span 2 results " + result.Result.SensorMap.ToString("X2"), "Results");
                        AddResult(result, Language.ResX.AppResources.Span2, CalSteps.Span2);
                    }

                    Log.Debug("Results - done: " + count_done.ToString() + " defined: " + count_defined.ToString(), "Results");
                    // Continuing from the example above: if the zero result covers 3 sensors and
                    // span 1 covers 2, count_done is 5, which is less than 6, so Next stays
                    // disabled.
                    EnableNext = (count_done >= count_defined);

                    // Sort points
                    foreach (var result in _results)
                    {
                        // Points are ordered by the numeric value of CalStep. OrderBy is stable,
                        // so points with the same step keep the order in which they were added.
                        result.CalResultPoints = result.CalResultPoints.OrderBy(f => (int)f.CalStep).ToList();

                        Log.Debug("Result: Sensor " + result.Sensor.ToString(), "Results");
                        foreach (var point in result.CalResultPoints)
                            Log.Debug("Result: Step " + point.CalStep.ToString() + " Before: " + point.PreCalValue.ToString() + " After: " + point.Value.ToString() + " ADC: " + point.ADC.ToString() + " Valid: " + point.Valid.ToString(), "Results");
                    }

                    // Shares the same sensor list object with the ZeroResults page that Next
                    // opens.
                    this.CalResultInfo = new CalResultInfo();
                    this.CalResultInfo.IsFreshAirCalibration = Globals.CurrentGasTest.IsFreshAirOnly;
                    this.CalResultInfo.Sensors = _results;
                }

                return _results;
            }
        }
    }
}
