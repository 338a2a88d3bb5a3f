/*
 * Shows the end-of-calibration summary and then moves on by itself. Open stores the CalResultInfo
 * page data and starts a one-shot timer. The timer runs Next after 3 seconds, or after 2 on an
 * Enforcer. Next goes home on an Enforcer and otherwise to CalDone with the same result, while
 * Back returns to Inspection with it. Every exit path clears _isOpen before navigating, so a later
 * timer tick or lid event does nothing. On an Enforcer, Open subscribes to sensor updates and
 * Close unsubscribes.
 */
using System;
using Xamarin.Forms;
using Compliance.ViewModels;
using Compliance.Interfaces;
using Compliance.Data;
using Compliance.Popups;
using ComplianceInterfaces;
using Xamarin.Essentials;
using ComplianceDebug;
using CommonComms;
using NFCComms;
using CommonDevice;
using ResX = Language.ResX;
using DeviceFactory;
using Rg.Plugins.Popup.Services;
using USBComms;
using ComplianceLib.Popups;
using ComplianceLib.Views.CalAndBump;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class CalSummary : BaseViewWithBackModel
    {
        bool _isOpen;
        CalResultInfo CalResultInfo;
        public CalSummary()
        {
            if (Globals.CurrentGasTest.IsFactory)
                base.Title = ResX.AppResources.FactoryCalibration;
            else
                base.Title = ResX.AppResources.Calibration;
            Exit = new Command(() => { 
                    // user can choose to abort cal
                    _isOpen = false;
                    LoadHomeView();
            });
            Back = new Command(() => 
            {
                // user can choose to abort cal
                _isOpen = false; 
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.Inspection>(), CalResultInfo);
            });
            Next = new Command(() => 
            {
                // user can choose to move on with cal
                if(ComplianceData.Globals.IsEnforcer){
                    _isOpen = false;
                    LoadHomeView();
                }else{
                    _isOpen = false;
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.CalAndBump.CalDone>(), CalResultInfo);
                }
            }, () => {return true;});
        }

        public override void Open(IPageContainer pageContainer, Object page_data)
        {
            // page_data must be a CalResultInfo, or the cast throws; the same object is handed on
            // by Back and Next.
            CalResultInfo = (CalResultInfo)page_data;
            base.Open(pageContainer, page_data);
            OnPropertyChanged("");
            _isOpen = true;
            

            int timeleft = 3;
            if(ComplianceData.Globals.IsEnforcer){
                ShowRemoveDevice = true;
                timeleft = 2;
                PingEnforcer.Instance.EnforcerSensorUpdate += Instance_EnforcerSensorUpdate;
            	
            }else{
                ShowRemoveDevice = false;
            }
            OnPropertyChanged("");
            // Returning false makes the timer fire once; the _isOpen check stops a tick from
            // navigating after Exit, Back or a lid close has already left the page.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, timeleft), () =>
              {
                  if (_isOpen)
                  {
                      Next.Execute(null);
                  }
                  return false;
              });
         }

        #region Properties
        public Command Next { get; set; }
        #endregion

        public override void Close()
        {
            _isOpen = false;
            // The unsubscribe is done only on an Enforcer, matching the only case where Open
            // subscribes.
            if(ComplianceData.Globals.IsEnforcer){
                PingEnforcer.Instance.EnforcerSensorUpdate -= Instance_EnforcerSensorUpdate;
            }
            base.Close();
        }

        private void Instance_EnforcerSensorUpdate(EnforcerSensorStatus s)
        {
            // Lid false means the drawer was closed. _isOpen is cleared before navigating, so
            // repeated lid-closed updates load the home view once, on the main thread.
            if(s.State.Lid == false){
                //The drawer has been closed
                if(_isOpen){
                    _isOpen = false;
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        LoadHomeView();
                        
                    });
                }
            }
        }
        bool _ShowRemoveDevice;
        public bool ShowRemoveDevice { get => _ShowRemoveDevice; set => SetProperty(ref _ShowRemoveDevice, value); }

    }
}
