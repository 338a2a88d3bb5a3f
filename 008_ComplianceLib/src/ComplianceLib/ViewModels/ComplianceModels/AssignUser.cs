/*
 * Lets a badge-read user name be assigned to the current detector by writing it, with the
 * detector's location, over NFC. TapBadge and Next share one NFC tap and are told apart by
 * _readNDEF. A badge read fills UserName, and Next is enabled only while UserName and Location
 * both hold non-blank text. On a write, each response handler updates the cached Snapshot0 and
 * counts itself, and NFCClosed compares that count with the expected total to decide between
 * assigning the user and reporting failure.
 */
using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using ComplianceDebug;
using ComplianceInterfaces;
using Xamarin.Forms;
using CommonComms;
using UIBits.Controls;
using Compliance.Popups;
using System.Collections.Generic;
using CommonDevice;
using Compliance.ViewModels;
using Language.ResX;

namespace ComplianceLib.ViewModels.ComplianceModels
{
    public class AssignUser : BaseViewWithBackAndNFC
    {
        public Command TapBadge { get; set; }
        public Command Next { get; set; }
        public AssignUser()
        {
            this.Title = AppResources.AssignUnit;

            Exit = new Command(() => { LoadHomeView(true);});
            // Back returns to the compliance view only after this page instance has assigned a
            // user; before that it goes home like Exit.
            Back = new Command(() => { if(assigned) _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.ComplianceView>(), Globals.CurrentDevice, false); else LoadHomeView(true); });
            // Both buttons share one NFC tap; _readNDEF picks between reading a badge and writing
            // to the detector, and ReadNDEF tells the tap to read the badge, so both are set
            // before TapForNFC runs.
            Next = new Command(() => { ReadNDEF = _readNDEF = false;  TapForNFC.Execute(null); },()=> EnableNext);
            TapBadge = new Command(() => { ReadNDEF = _readNDEF = true; TapForNFC.Execute(null); });
        }
        bool _readNDEF;
        bool assigned;
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Clearing the name means each visit needs a fresh badge read; Location is prefilled
            // from the device's cached snapshot, so Next stays disabled until a name arrives.
            UserName = "";
            var snapshot = DeviceIdentification.GetDeviceMessage<Snapshot0>(CommonDevice.Globals.CurrentDevice);
            Location = ((StringResponseMessage)snapshot.Location).Setting;
        }
        bool _EnableNext;
        public bool EnableNext
        {
            get
            {
                return _EnableNext;
            }
            set
            {
                // ChangeCanExecute fires only on a real change, so the bound Next button refreshes
                // exactly when enablement flips.
                if (SetProperty(ref _EnableNext, value))
                    Next.ChangeCanExecute();
            }
        }

        private void SetEnableNext()
        {
            EnableNext = !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Location);
        }
        string _UserName;
        public string UserName
        {
            get
            {
                return _UserName;
            }
            set
            {
                if (SetProperty(ref _UserName, value))
                    SetEnableNext();
            }
        }
        string _Location;
        public string Location
        {
            get
            {
                return _Location;
            }
            set
            {
                if (SetProperty(ref _Location, value))
                    SetEnableNext();
            }
        }

        public override void NDEFMessage(string message)
        {
            // Tag text becomes the user name, and the UserName setter re-evaluates EnableNext.
            UserName = message;
            base.NDEFMessage(message);
        }
        int _count_responses;
        int _expected_responses;
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            // A badge read sends nothing to the detector.
            if (_readNDEF)
                return new List<ICommsMessage>();
            // The counter is reset for each write session; _expected_responses ends at 2, one each
            // for UserID and Location.
            _count_responses = 0;
            var commsMessages = base.PrepareNFCMessages();
            var userID = new UserID { Setting = UserName, Sending = true };
            userID.MessageResponse += UserID_MessageResponse;
            commsMessages.Add(userID);
            _expected_responses = 1;
            var location = new CommonComms.Location { Setting = Location, Sending = true };
            location.MessageResponse += Location_MessageResponse;
            commsMessages.Add(location);
            _expected_responses++;
            return commsMessages;
        }

        private void Location_MessageResponse(ICommsMessage m)
        {
            // The handler unsubscribes itself so a repeated response on the same message is not
            // counted twice, then mirrors the written value into the cached snapshot.
            m.MessageResponse -= Location_MessageResponse;
            var snapshot = DeviceIdentification.GetDeviceMessage<Snapshot0>(CommonDevice.Globals.CurrentDevice);
            ((StringResponseMessage)snapshot.Location).Setting = Location;
            _count_responses++;
        }
        private void UserID_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= UserID_MessageResponse;
            var snapshot = DeviceIdentification.GetDeviceMessage<Snapshot0>(CommonDevice.Globals.CurrentDevice);
            ((StringResponseMessage)snapshot.UserID).Setting = UserName;
            _count_responses++;
        }
        public override void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            // A badge-read session ends without touching the device; a write succeeds only when
            // both responses arrived (2 of 2), while 1 of 2 shows the passed fail message or, if
            // none, a generic alert.
            if (_readNDEF)
                Log.Debug("NFCClosed: ReadNDEF");
            else if (_count_responses >= _expected_responses)
            {
                CommonDevice.Globals.CurrentDevice.SetDeviceUser(UserName);
                AlertPopup.ShowAlert("", AppResources.UserAssigned, 5);
                // Setting assigned before navigating makes a later Back go to the compliance view
                // instead of home.
                assigned = true;
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.ComplianceView>(), Globals.CurrentDevice, false);
            }
            else
            {
                if (failMessage != null)
                    Popups.NFCFailPopup.Show(failMessage);
                else
                    UserAlerts.AlertUserWait("Communication with device failed to complete");
            }
            base.NFCClosed(failMessage);
        }
    }
}
