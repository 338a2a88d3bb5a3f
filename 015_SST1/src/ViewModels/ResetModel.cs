/*
 * View model for the reset page, which either clears faults (mode 2) or unlocks a device (mode 3);
 * the mode arrives as page data. Its NFC session is a chain of three steps. A device-type query
 * comes first. A serial-number query follows when the type matches the currently selected device.
 * The ResetCompliance command is sent when the serial also matches. Response counters shared by
 * the handlers let NFCClosed tell a finished chain from a mismatch or a broken one. A success
 * popup returns to the maintenance page once dismissed.
 */
using CommonComms;
using CommonDevice;
using ComplianceData;
using ComplianceLib.Popups;
using Compliance.ViewModels;
using Compliance.Interfaces;
using Compliance;
using ComplianceInterfaces;
using Xamarin.Forms;
using System.Collections.Generic;
using UIBits.Controls;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Services;
using NFCUI;
using SST1.Comms;

namespace SST1.ViewModels
{
    public class ResetModel : BaseViewWithBackAndNFC
    {
        private int _mode;

        private int _count_responses;
        private int _expected_responses;

        bool _wrong_device = false;


        public ResetModel ()
        {

            // Loads the maintenance detail view. It also runs after the success popup closes.
            Back = new Command (() => {
                _pageContainer.LoadContent (PageFactory.Instance.GetView ("ComplianceLib.Views.Maintenance.MaintenanceDetail"), null, false);
            });
            Exit = new Command(()=>{LoadHomeView(true);});
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // page_data must be a boxed int, or this cast throws. The same value is later sent as
            // the reset mode byte.
            _mode = (int)page_data;

            switch (_mode)
            {
                case 2:
                    Title = Language.ResX.AppResources.ResetFault;
                    break;
                case 3:
                    Title = Language.ResX.AppResources.Unlock;
                    break;
                default:
                    Title = "Unexpected Reset mode!";
                    break;
            }

            // An empty property name signals that every property changed, so Title, Prompt1 and
            // Prompt2 refresh together.
            OnPropertyChanged("");
        }
        public string Prompt1
        {
            get
            {
                switch (_mode)
                {
                    case 2:
                        return Language.ResX.AppResources.ResetAlarmsDetail;
                    case 3:
                        return Language.ResX.AppResources.UnlockForRefurb;
                    default:
                        return "";
                }
            }
        }

        public string Prompt2
        {
            get
            {
                switch (_mode)
                {
                    case 2:
                        return "";
                    case 3:
                        return Language.ResX.AppResources.UseDortetiaParts;
                    default:
                        return "";
                }
            }
        }


        /// <summary>
        /// Only the device-type query counts as expected. Any messages from the base class are not
        /// tracked by these counters.
        /// </summary>
        public override List<ComplianceInterfaces.ICommsMessage> PrepareNFCMessages()
        {
            _wrong_device = false;
            _count_responses = 0;

            List<ICommsMessage> prepared = base.PrepareNFCMessages();


            DeviceType dt = new DeviceType();
            dt.MessageResponse += DeviceType_MessageResponse;
            prepared.Add(dt);
            _expected_responses = 1;

            return prepared;
        }

        private void DeviceType_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= DeviceType_MessageResponse;
            if (m is DeviceType)
            {
                // The serial query, and after it the reset, is queued only when the type and then
                // the serial match the currently selected device. Each step adds one expected
                // reply, so a full chain expects three.
                if ((m as DeviceType).Device == CommonDevice.Globals.CurrentDevice.DeviceType)
                {
                    SerialNumber sn = new SerialNumber();
                    sn.Sending = false;
                    sn.MessageResponse += Serial_MessageResponse;
                    m.FollowUpMessages.Add(sn);
                    _expected_responses++;
                }
                else
                    _wrong_device = true;

            }
        }

        private void Serial_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= Serial_MessageResponse;
            if (m is SerialNumber)
            {
                if ((m as SerialNumber).Setting == CommonDevice.Globals.CurrentDevice.SerialNumber)
                {
                    SST1.Comms.ResetCompliance reset_command = new SST1.Comms.ResetCompliance();
                    // _mode goes out as the reset's mode byte, so 2 resets faults and 3 unlocks.
                    reset_command.Mode = _mode;
                    reset_command.Sending = true;
                    reset_command.MessageResponse += Reset_command_MessageResponse;
                    m.FollowUpMessages.Add(reset_command);
                    _expected_responses++;
                }
                else
                    _wrong_device = true;
            }


        }

        /// <summary>
        /// Only the reply count matters here; the reset response's content is not checked.
        /// </summary>
        private void Reset_command_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= Reset_command_MessageResponse;
        }

        /// <summary>
        /// A wrong device shows an alert and returns without calling base.NFCClosed, unlike every
        /// other path. Otherwise, equal counts mean success. An incomplete chain shows the failing
        /// message if there is one, or a generic failure if not.
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            ComplianceDebug.Log.Debug("NFCClosed", "NFCClosed");
            if (_wrong_device)
            {
                AlertPopup.ShowAlert("", Language.ResX.AppResources.OnlyForSST1, 0);
                return;
            }
                
            if (_count_responses >= _expected_responses)
            {
                // Subscribing before the alert opens lets Instance_Popped navigate back once the
                // user dismisses it.
                PopupNavigation.Instance.Popped += Instance_Popped;
                if (_mode == 2)
                {
                    AlertPopup.ShowAlert("", Language.ResX.AppResources.ResetFaultDone, 0);
                }
                else if (_mode == 3)
                {
                    AlertPopup.ShowAlert("", Language.ResX.AppResources.DeviceUnlocked, 0);
                }

            }
            else if (failMessage != null)
            {
                NFCFailPopup.Show(failMessage);
            }
            else
            {
                AlertPopup.ShowAlert("", "Communication with device failed to complete", 0);
            }
            base.NFCClosed(failMessage);
        }

        private void Instance_Popped(object sender, PopupNavigationEventArgs e)
        {
            // Unsubscribing first keeps later popups elsewhere from triggering this navigation
            // again.
            PopupNavigation.Instance.Popped -= Instance_Popped;
            Back.Execute(null);
        }

    }
}
