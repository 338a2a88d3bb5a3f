/*
 * Records a failed calibration in the device event log and, 10 seconds after opening, returns to
 * the gas test page. Open takes its page data as either a BumpControl or a CalControl2, stores
 * whichever matches and then calls AddLog, which builds a message naming the sensors that failed.
 * Each sensor is identified by its slot index, used as a bit position in the result masks. A
 * counter of Open calls, together with an open flag, keeps a timer from an earlier Open, or one
 * that fires after Close, from navigating.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Compliance.Interfaces;
using ComplianceInterfaces;
using CommonDevice;
using ComplianceData;
using CommonComms;
using Compliance.Data;
using ComplianceDebug;
using ComplianceLib.Views.CalAndBump;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class CalFailed : Compliance.ViewModels.BaseViewModel
    {
        CommonComms.BumpControl _bmp;
        bool _isOpen;
        /// <summary>
        /// Incremented on every Open. A timer compares the value it captured against this field, so
        /// a timer started by an earlier Open sees a mismatch and does nothing.
        /// </summary>
        int _openGeneration;
        CalControl2 _cal_ctrl2;
        public CalFailed()
        {
            if (Globals.CurrentGasTest.IsFactory)
                Title = Language.ResX.AppResources.FactoryCalibration;
            else
                Title = Language.ResX.AppResources.Calibration;
        }

        public override void Close()
        {
            // Clearing the flag stops a pending timer from loading the gas test page after this
            // page has closed.
            _isOpen = false;
            base.Close();
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
     
            // The type of the page data decides which report AddLog builds. Data of any other type
            // leaves both fields null, and the logged message is then empty.
            if (page_data is CommonComms.BumpControl)
                _bmp = (CommonComms.BumpControl)page_data;
            else
                _bmp = null;

            if (page_data is CalControl2)
                _cal_ctrl2 = (CalControl2)page_data;
            else
                _cal_ctrl2 = null;


            _isOpen = true;
            // The generation is captured in the timer closure. A later Open bumps the field, so
            // only the newest timer can still match.
            int generation = ++_openGeneration;

            // One-shot timer: the callback returns false, so it runs once, 10 seconds after Open.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 10), () =>
            {
                if (_isOpen && generation == _openGeneration)
                    this._pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>(), null);

                return false;
            });

            AddLog();
        }


        /// <summary>
        /// Builds the failure text from the current device's sensor slots and whichever control
        /// object Open stored, then adds it to the device event log under the Calibration heading.
        /// </summary>
        void AddLog()
        {
            string ResultMessage;

            // Bump-style failures start with the failed text plus the previous calibration step.
            // Sensor labels are appended to it further down.
            if (_bmp != null)
                ResultMessage = Language.ResX.AppResources.Failed + " " + Globals.CurrentGasTest.PreviousCalStep.ToString();
            else if (_cal_ctrl2 != null)
                ResultMessage = Language.ResX.AppResources.Failed + " ";
            else
                ResultMessage = string.Empty;

            string FreshAirGasList = "";
            string ZeroAirGasList = "";
            string SpanGasList = "";

            // Slot index used as a bit position. It advances at the end of every loop pass,
            // including passes for slots that have no config or an unknown sensor type, so bit n
            // always refers to the nth slot.
            int Sensor = 0;

            if (_bmp != null)
                Log.Debug("Cal fail result sensor map " + _bmp.SensorMap.ToString("X2"), "AddLog");

            if (_cal_ctrl2 != null)
            {
                Log.Debug("Cal fail zero result map " + _cal_ctrl2.ZeroResultMap.ToString("X2"), "AddLog");
                Log.Debug("Cal fail span result map " + _cal_ctrl2.SpanResultMap.ToString("X2"), "AddLog");
                Log.Debug("Cal fail sequence " + _cal_ctrl2.Sequence.ToString(), "AddLog");
            }

            foreach (ISensorSlot sb in Globals.CurrentDevice.SensorSlots)
            {

                SensorConfig sensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, Sensor);
                if (sensorConfig == null)
                {
                    Log.Debug("No sensor config for sensor " + Sensor.ToString(), "AddLog");
                }
                else if (sensorConfig.SensorType > 0)
                {
                    Log.Debug("Sensor  " + Sensor.ToString() + " has type " + sensorConfig.SensorType.ToString(), "AddLog");
                    SensorDefinition gasSensor = SensorDefinitions.Sensors.FirstOrDefault(f => f.ID == sensorConfig.SensorType);
                    if (gasSensor != null)
                    {
                        if (_bmp != null)
                        {
                            // A sensor is reported only if its bit is set in SensorMap and clear
                            // in Result. For example, slot 2 tests mask 0x04: SensorMap 0x07 and
                            // Result 0x03 report slot 2 only.
                            if ((_bmp.SensorMap & (1 << Sensor)) != 0)
                            {
                                string label = gasSensor.Label;
                                if (gasSensor is IGasSensorDefinition)
                                    label += " (" + sensorConfig.GasName + ")";

                                if ((_bmp.Result & (1 << Sensor)) == 0)
                                {
                                    // ResultMessage already holds the failed text here, so even
                                    // the first label is preceded by a comma.
                                    if (!string.IsNullOrEmpty(ResultMessage))
                                        ResultMessage += ",";
                                    ResultMessage += label;
                                }

                            }
                        }

                        if (_cal_ctrl2 != null)
                        {
                            string label = gasSensor.Label;
                            if (gasSensor is IGasSensorDefinition)
                                label += " (" + sensorConfig.GasName + ")";

                            // With Sequence 7, the fresh-air and zero-air lists are both checked
                            // against ZeroResultMap. A sensor is listed when its channel bit is
                            // set and its zero result bit is clear.
                            if (_cal_ctrl2.Sequence == 7)
                            {
                                if ((_cal_ctrl2.FreshAirChannels & (1 << Sensor)) != 0 && (_cal_ctrl2.ZeroResultMap & (1 << Sensor)) == 0)
                                {
                                    if (!string.IsNullOrEmpty(FreshAirGasList))
                                        FreshAirGasList += ",";
                                    FreshAirGasList += label;
                                }

                                if ((_cal_ctrl2.ZeroChannels & (1 << Sensor)) != 0 && (_cal_ctrl2.ZeroResultMap & (1 << Sensor)) == 0)
                                {
                                    if (!string.IsNullOrEmpty(ZeroAirGasList))
                                        ZeroAirGasList += ",";
                                    ZeroAirGasList += label;
                                }
                            }

                            // With Sequence 8, a sensor is listed when its bit is set in
                            // SpanChannels and clear in SpanResultMap.
                            if (_cal_ctrl2.Sequence == 8 && (_cal_ctrl2.SpanChannels & (1 << Sensor)) != 0 && (_cal_ctrl2.SpanResultMap & (1 << Sensor)) == 0)
                            {
                                if (!string.IsNullOrEmpty(SpanGasList))
                                    SpanGasList += ",";
                                SpanGasList += label;
                            }
                        }
                    }
                }

                Sensor++;
            }

            if (_cal_ctrl2 != null)
            {
                // The CalControl2 message is rebuilt from the lists, with "; " only between
                // non-empty groups. Example: an empty fresh-air list, zero list "A" and span list
                // "B,C" give "<Failed> <ZeroAir>: A; <Span1>: B,C".
                ResultMessage = Language.ResX.AppResources.Failed + " ";
                if (!string.IsNullOrEmpty(FreshAirGasList))
                    ResultMessage += Language.ResX.AppResources.FreshAir + ": " + FreshAirGasList;
                if (!string.IsNullOrEmpty(ZeroAirGasList))
                {
                    if (!string.IsNullOrEmpty(FreshAirGasList))
                        ResultMessage += "; ";
                    ResultMessage += Language.ResX.AppResources.ZeroAir + ": " + ZeroAirGasList;
                }
                if (!string.IsNullOrEmpty(SpanGasList))
                {
                    if (!string.IsNullOrEmpty(FreshAirGasList) || !string.IsNullOrEmpty(ZeroAirGasList))
                        ResultMessage += "; ";
                    ResultMessage += Language.ResX.AppResources.Span1 + ": " + SpanGasList;
                }
            }

            Log.Debug("Cal Event " + ResultMessage, "AddLog");

            // Logged with the current time as timestamp. The text is the empty string when neither
            // control object was supplied.
            Compliance.Data.EventLog.AddEvent(Globals.CurrentDevice, DateTime.Now.ToTimeStamp(), Language.ResX.AppResources.Calibration, ResultMessage, 0, true);
        }
    }
}
