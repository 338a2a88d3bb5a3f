/*
 * Backs a maintenance page that reports the device's lock, fault and warning states and offers
 * commands that open the reset view. Open fetches the LockFaultState message for
 * CommonDevice.Globals.CurrentDevice and raises a change for every property, so the state strings
 * are rebuilt from that message each time the page opens. Before the first Open, or when the
 * device has no such message, each state reads "No data".
 */
using Compliance;
using Compliance.Interfaces;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Compliance.ViewModels;
using SST1.Views;
using Language.ResX;
using ComplianceInterfaces;
using CommonComms;
using ComplianceData;
using CommonDevice;
using SST1.Comms;

namespace SST1.ViewModels
{
    public class MaintenanceModel : BaseViewModel
    {
        /// <summary>
        /// Both commands load the Reset view and pass the ResetMessageType as the int page data;
        /// they read _pageContainer when they run, not when they are created.
        /// </summary>
        public Command Unlock { get; set; }
        public Command ResetFault { get; set; }

        public MaintenanceModel()
        {
            Unlock = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.Reset>(), (int)ResetMessageType.Unlock);
            });
            ResetFault = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.Reset>(), (int)ResetMessageType.Fault);
            });
        }
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Fetched on every Open rather than in the constructor, so reopening the page shows
            // the device's latest message.
            lockFaultState = DeviceIdentification.GetDeviceMessage<LockFaultState>(CommonDevice.Globals.CurrentDevice);

            OnPropertyChanged("");
        }

        LockFaultState lockFaultState;
        public string LockState
        {
            get
            {
                if (lockFaultState == null)
                    return "No data";
                else if (lockFaultState.LockState != 0)
                {
                    // A non-zero LockState is explained through its individual flags, joined with
                    // commas, so ServiceEnded together with BatteryLow yields two labels; if none
                    // of the known flags is set, the raw code is shown as two hex digits, so 16
                    // appears as 10.
                    List<string> states = new List<string>();

                    if (lockFaultState.ServiceEnded)
                        states.Add(AppResources.SST1ServiceEnded);

                    if (lockFaultState.ActivateEnded)
                        states.Add(AppResources.SST1ActivateEnded);

                    if (lockFaultState.FullActivateEnded)
                        states.Add(AppResources.SST1FullActivateEnded);

                    if (lockFaultState.BatteryLow)
                        states.Add(AppResources.SST1BatteryTooLow);


                    if (states.Count == 0)
                        states.Add("Unexpected lock state " + lockFaultState.LockState.ToString("X2"));

                    return string.Join(", ", states);
                }
                else
                    return AppResources.None;
            }
        }
        public string FaultState
        {
            get{

                if (lockFaultState == null)
                    return "No data";
                else if (lockFaultState.FaultState != 0)
                {
                    // Uses the same scheme as LockState, built from the calibration,
                    // configuration, self-test and bump fault flags.
                    List<string> states = new List<string>();

                    if (lockFaultState.Calibration)
                        states.Add(AppResources.SST1FaultCalibration);

                    if (lockFaultState.UnitConfiguration)
                        states.Add(AppResources.SST1FaultConfig);

                    if (lockFaultState.SelfTest)
                        states.Add(AppResources.SST1FaultSelfTest);

                    if (lockFaultState.BumpTest)
                        states.Add(AppResources.SST1FaultBump);


                    if (states.Count == 0)
                        states.Add("Unexpected fault state " + lockFaultState.FaultState.ToString("X2"));
                    return string.Join(", ", states);
                }
                else
                    return AppResources.None;

            }
        }
        public string WarningState
        {
            get
            {
                // Ended activation takes precedence: ActivateEnded is checked before
                // FullActivateEnded, and only when neither is set does the WarningState code 0, 1
                // or 2 pick one of three remaining-time messages, with any other code shown in
                // decimal.
                if (lockFaultState == null)
                    return "No data";
                else if (lockFaultState.ActivateEnded)
                    return AppResources.SST1ActivateEnded;
                else if (lockFaultState.FullActivateEnded)
                {
                    return AppResources.SST1FullActivateEnded;
                }
                else
                {
                    switch(lockFaultState.WarningState)
                    {
                        case 0:
                            return AppResources.SST1WarningRemainingLots;
                        case 1:
                            return AppResources.SST1WarningRemainingDays;
                        case 2:
                            return AppResources.SST1WarningRemainingHours;
                        default:
                            return "Unexpected Warning state " + lockFaultState.WarningState.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// Unlock is offered only with factory access, while ShowResetFault also allows service
        /// access.
        /// </summary>
        public bool ShowUnlock
        {
            get
            {
                return ComplianceData.Globals.IsFactoryAccess;
            }
        }
        public bool ShowResetFault
        {
            get
            {
                return ComplianceData.Globals.IsFactoryAccess || ComplianceData.Globals.IsServiceAccess;
            }
        }

    }
}
