/*
 * Shows the zero or fresh-air calibration result for each sensor, then moves on by itself. Open
 * reads the CalResultInfo passed as page data, builds one ExtractedResult per sensor, and starts a
 * one-shot timer that runs Next. Next goes to span results when span calibration was done,
 * otherwise to inspection. The _isOpen flag is shared by Exit, Next, Close, the timer and the
 * enforcer lid handler, so the timer and the lid handler do nothing once the page has been left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceLib.ViewModels.Common;
using ComplianceLib.Views.CalAndBump;
using CommonDevice;
using CommonComms;
using USBComms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class ZeroResults : BaseViewWithBackModel
    {
        CalResultInfo CalResultInfo;
        /// <summary>
        /// Set true at the end of Open and cleared by every exit path; the delayed callbacks check
        /// it before navigating.
        /// </summary>
        bool _isOpen;
        public List<ExtractedResult> Results { get; set; }
        public Command Next { get; set; }

        public ZeroResults()
        {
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
            });

            Next = new Command(() =>
            {
                _isOpen = false;
                if (CalResultInfo.CalSpanDone)
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.SpanResults>(), CalResultInfo);
                else
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.Inspection>(), CalResultInfo);
            }, () => { return true; });
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            CalResultInfo = page_data as CalResultInfo;
            BuildResults();
            // An empty property name signals that all properties changed, so bindings re-read
            // Results and Title.
            OnPropertyChanged("");
            // Auto-advance delay in seconds: 3 normally, 1 on an enforcer.
            int t = 3;
            if (ComplianceData.Globals.IsEnforcer)
            {
                PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
                t = 1;
            }
            _isOpen = true;
            // Returning false makes the timer fire only once.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, t), () =>
            {
                if (_isOpen)
                    Next.Execute(null);
                return false;
            });
        }

        public override void Close()
        {
            _isOpen = false;
            if (ComplianceData.Globals.IsEnforcer)
            {
                PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
            }
            base.Close();
        }

        /// <summary>
        /// When the reported lid state is false while the page is still open, it clears the flag
        /// first so no second navigation happens, then returns home on the main thread.
        /// </summary>
        private void Instance_EnforcerSensorUpdate(EnforcerSensorStatus s)
        {
            if (s.State.Lid == false)
            {
                if (_isOpen)
                {
                    _isOpen = false;
                    MainThread.BeginInvokeOnMainThread(() => { LoadHomeView(true); });
                }
            }
        }

        void BuildResults()
        {
            Results = new List<ExtractedResult>();
            foreach (CalResultSensor sensor in CalResultInfo.Sensors)
            {
                ExtractedResult er = new ExtractedResult();
                SensorConfig sc = SensorHelper.GetSlotCurrentSensor(CommonDevice.Globals.CurrentDevice, sensor.Sensor);
                // Shown numbers start at 1, so sensor slot 0 appears as 1.
                er.Number = sensor.Sensor + 1;
                er.Label = sensor.Label;
                // Takes the first Zero or FreshAir point. A sensor with neither is reported as
                // failed with an empty value.
                CalResultPoint crp = sensor.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Zero || f.CalStep == CalSteps.FreshAir);
                if (crp == null)
                {
                    er.Result = false;
                    er.Value = "";
                }
                else
                {
                    if (crp.Skipped)
                    {
                        er.Value = Language.ResX.AppResources.ZeroSkipped;
                    }
                    else
                    {
                        er.Value = sc.ValueToString(crp.Value);
                    }
                    er.Result = crp.Valid;
                }
                Results.Add(er);
            }
            // Sorting by Number puts the rows in slot order whatever order Sensors holds.
            Results = Results.OrderBy(f => f.Number).ToList();
        }
    }
    public class ExtractedResult
    {
        public string Label { get; set; }
        public bool Result { get; set; }
        public int Number { get; set; }
        public string Value { get; set; }
    }
}
