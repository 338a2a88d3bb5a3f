/*
 * Clears the user assignment on an instrument over NFC, and also the site location when the
 * UNASSIGN_SITEID setting is on. Open reads that setting and sets IgnoreLid. PrepareNFCMessages
 * builds a user ID write, adds a location write if the setting is on, and counts how many replies
 * to expect. Each response handler detaches itself and counts one reply. NFCClosed uses the count
 * to choose between the success alert, the failure popup and the generic failure alert.
 */
using System;
using System.Collections.Generic;
using ComplianceInterfaces;
using Compliance;
using Compliance.ViewModels;
using Compliance.Popups;
using Language.ResX;
using Compliance.Data;
using ComplianceData;
using ComplianceLib.Popups;
using ComplianceLib.ViewModels.Menu;
using ComplianceLib.Views.Menu;
using Command = Xamarin.Forms.Command;


namespace ComplianceLib.ViewModels.Common
{
    public class UnassignUser : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Read asynchronously in Open; PrepareNFCMessages uses whatever value it holds when the
        /// messages are built.
        /// </summary>
        bool UnassignSiteID;
        int _count_responses;
        int _expected_responses;

        public UnassignUser()
        {
			Title = AppResources.Unassign;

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
            IgnoreLid = true;
            UnassignSiteID = await new Configuration().GetSettingAsBool(Configuration.SettingTypes.UNASSIGN_SITEID);
        }
        /// <summary>
        /// Construct a message to send to the instrument.
        /// </summary>
        /// <returns></returns>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            // Only the received count is reset here; the expected count is assigned fresh below.
            _count_responses = 0;
            List<ICommsMessage> messages = base.PrepareNFCMessages();
            CommonComms.UserID u = new CommonComms.UserID();
            // A single space is sent as the user ID value, and the location write below does the
            // same.
            u.Setting = " ";
            u.Sending = true;

            u.MessageResponse += UserID_MessageResponse;
            messages.Add(u);
            // One reply is expected for the user ID alone, and two when the location write is
            // added.
            _expected_responses = 1;
            if(UnassignSiteID)
            {
                CommonComms.Location l = new CommonComms.Location();
                l.Setting = " ";
                l.Sending = true;
                l.MessageResponse += Location_MessageResponse;
                messages.Add(l);
                _expected_responses++;
            }
            return messages;
        }

        private void Location_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Location_MessageResponse;
            _count_responses++;
         }

        private void UserID_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= UserID_MessageResponse;
            _count_responses++;
        }

        /// <summary>
        /// Called when the communications have all completed
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            ComplianceDebug.Log.Debug("NFCClosed");
            // For example, with the location write the expected count is 2, so a single reply
            // leads to the fail popup or the generic message instead of success.
            if (_count_responses >= _expected_responses)
            {
                UserAlerts.AlertUserWait(AppResources.UserUnassigned);
            }
            else if(failMessage != null)
            {
                NFCFailPopup.Show(failMessage);
            }
            else
            {
                UserAlerts.AlertUserWait("Communication with device failed to complete");
            }
            
            base.NFCClosed(failMessage);
        }
    }
}
