/*
 * Puts an instrument into hibernation over NFC through a chain of messages. PrepareNFCMessages
 * resets the counters and queues a device type query. Each response handler counts its reply and
 * detaches itself, and it may append follow-up messages to the answered message, which raises the
 * expected count. For the accepted device type the chain reads the unit settings, writes them back
 * with hibernation enabled, and sends a hibernate invoke. NFCClosed compares the replies received
 * with the replies expected to choose which alert to show.
 */
using Compliance;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceInterfaces;
using ComplianceLib.ViewModels.Menu;
using ComplianceLib.Views.Menu;
using CommonComms;
using System.Collections.Generic;
using ComplianceDebug;
using SST1.Comms;
using Command = Xamarin.Forms.Command;

namespace ComplianceLib.ViewModels.Common
{
    public class Hibernate : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// The expected count grows as follow-ups are queued, so success means every queued message
        /// was answered. For the accepted device it goes from 1 to 2 to 4, and four replies mean
        /// the exchange is complete.
        /// </summary>
        int _count_responses;
        int _expected_responses;
        /// <summary>
        /// Set when the device type reply is not the accepted one; NFCClosed checks it before
        /// anything else.
        /// </summary>
        bool _wrong_device;

        public Hibernate()
        {
            Title = Language.ResX.AppResources.Hibernation;

            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });

            Back = new Command(() =>
            {
                LoadHomeView(false);
                List<MenuItem> items = ComplianceLib.ViewModels.Menu.Menu.GetMenu(Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), items);
            });
        }

        public override async void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
        }

        /// <summary>
        /// Construct a message to send to the instrument.
        /// </summary>
        /// <returns></returns>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            // Reset on each preparation so counts from an earlier exchange do not carry over.
            _wrong_device = false;
            _count_responses = 0;
            List<ICommsMessage> messages = base.PrepareNFCMessages();
            // We ask device what it is
            // Then, if it is SST-1, we try to read unit settings
            DeviceType dt = new DeviceType();
            dt.MessageResponse += DeviceType_MessageResponse;
            // Follow-up messages get added from the response handlers
            messages.Add(dt);
            _expected_responses = 1;
            return messages;
        }

        void DeviceType_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            // Detaching here makes the handler run only once for this message.
            m.MessageResponse -= DeviceType_MessageResponse;
            if (m is DeviceType)
            {
                // Only allowed for sst-1
                if(((m as DeviceType).Device & 0xFF) == 4)
                {
                    // Ok, go on reading settings
                    UnitSetting us = new UnitSetting();
                    // With Sending false this message reads the current settings, and its reply
                    // arrives at Settings_MessageResponse.
                    us.Sending = false;
                    us.MessageResponse += Settings_MessageResponse;
                    m.FollowUpMessages.Add(us);
                    _expected_responses++;
                }
                else
                {
                    _wrong_device = true;
                }
            }
        }

        void Settings_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= Settings_MessageResponse;
            
            if(m is UnitSetting)
            {
                // The write is built from a clone of the settings reply, with EnableHibernation
                // turned on and Sending set so that the settings are written to the device.
                UnitSetting us = CloningService.Clone(m as UnitSetting);
                us.EnableHibernation = true;
                us.Sending = true;
                us.MessageResponse += Settings_MessageResponse1;
                m.FollowUpMessages.Add(us);
                _expected_responses++;

                // Additionally, invoke hibernation directly
                HibernateState h = new HibernateState();
                h.State = HibernateState.HibernateStates.INVOKE;
                h.Sending = true;
                h.MessageResponse += Invoke_hibernate_MessageResponse;
                m.FollowUpMessages.Add(h);
                _expected_responses++;
            }
        }

        /// <summary>
        /// This handler and the invoke handler only count their replies; neither queues further
        /// messages, so the chain ends here.
        /// </summary>
        void Settings_MessageResponse1(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= Settings_MessageResponse1;
        }

        void Invoke_hibernate_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= Invoke_hibernate_MessageResponse;
        }

        /// <summary>
        /// Called when the communications have all completed
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            ComplianceDebug.Log.Debug("NFCClosed");
            // For a wrong device the method shows its alert and returns before base.NFCClosed
            // runs.
            if (_wrong_device)
            {
                Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.OnlyForSST1);
                return;
            }
            else if(_count_responses >= _expected_responses)
            {
                // Reached when the counted replies at least match the expected ones, whatever
                // failMessage holds.
                Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.HibernationInvoked);                
            }
            else if (failMessage != null)
            {
                // When replies are missing, a fail message gets the detailed popup; without one,
                // the generic text below is shown.
                ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
            }
            else
            {
                Compliance.Popups.UserAlerts.AlertUserWait("Communication with device failed to complete");
            }
            
            base.NFCClosed(failMessage);
        }
    }
}
