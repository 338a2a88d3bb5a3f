/*
 * Shows each sensor's span 1 calibration reading and pass flag, taken from the CalResultInfo
 * passed to Open, then moves on to the Inspection page by itself. Open starts a one-shot timer of
 * 3 seconds, or 1 second on an enforcer, that fires Next only while _isOpen is still set. Exit,
 * Back and Close clear that flag, so the timer does nothing once the page is left. On an enforcer
 * the page also listens for sensor updates and goes home when the lid state reads false,
 * unsubscribing in Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonComms;
using CommonDevice;
using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using Language.ResX;
using USBComms;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class SpanResults : BaseViewWithBackModel
    {
        public List<ExtractedResult> Results { get; set; }

        public Command Next { get; set; }

        public SpanResults()
        {
            if (Globals.CurrentGasTest.IsFactory)
            {
                Title = AppResources.FactoryCalibration;
            }
            else
            {
                Title = AppResources.Calibration;
            }

            Exit = new Command(() =>
            {
                _isOpen = false;
                LoadHomeView();
            });

            Back = new Command(() =>
            {
                _isOpen = false;
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.ZeroResults>(), this.CalResultInfo);
            });

            Next = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.Inspection>(), this.CalResultInfo);
            }, () =>
            {
                return true;
            });
        }

        CalResultInfo CalResultInfo;
        bool _isOpen;

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            this.CalResultInfo = page_data as CalResultInfo;

            BuildResults();

            OnPropertyChanged("");

            _isOpen = true;

            int seconds = 3;
            if (ComplianceData.Globals.IsEnforcer)
            {
                seconds = 1;
                PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
            }

            // Returning false makes the timer run only once.
            Device.StartTimer(new TimeSpan(0, 0, seconds), () =>
            {
                if (_isOpen)
                {
                    Next.Execute(null);
                }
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

        private void Instance_EnforcerSensorUpdate(EnforcerSensorStatus s)
        {
            if (!s.State.Lid)
            {
                // _isOpen is cleared before navigating, so a later update or the pending timer
                // does not navigate a second time.
                if (_isOpen)
                {
                    _isOpen = false;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        LoadHomeView();
                    });
                }
            }
        }



        private void BuildResults()
        {
            Results = new List<ExtractedResult>();

            foreach (CalResultSensor s in CalResultInfo.Sensors)
            {
                ExtractedResult Result = new ExtractedResult();
                SensorConfig SensorConfig = SensorHelper.GetSlotCurrentSensor(Globals.CurrentDevice, s.Sensor);

                Result.Number = s.Sensor + 1;
                Result.Label = s.Label;
                // Only the Span1 point counts. A sensor without one is shown as failed with an
                // empty value.
                CalResultPoint point = s.CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Span1);
                if (point == null)
                {
                    Result.Result = false;
                    Result.Value = "";
                }
                else
                {
                    // The value is formatted with the slot's current sensor config, looked up by
                    // the result's sensor index.
                    Result.Value = SensorConfig.ValueToString(point.Value);
                    Result.Result = point.Valid ? true : false;
                }
                Results.Add(Result);
            }
            // Sorted by the displayed number, which follows the slot index.
            Results = Results.OrderBy(f => f.Number).ToList();
        }
    }
}
