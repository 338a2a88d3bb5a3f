/*
 * Reads one device over NFC and then opens its settings page. Open starts NFC once after one
 * second if the enforcer lid reports present, and otherwise shows the tap prompt.
 * PrepareNFCMessages queues a Snapshot0. Its response handler finds the matching device and queues
 * one SensorSnapshot per slot pair, plus the device's setup messages, as follow-ups. Each queued
 * message raises the expected count, and each handler records its response and raises the received
 * count. NFCClosed compares the two counts to either hand the collected messages to the device and
 * show its settings, or report a failure and show the tap prompt again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonComms;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceInterfaces;
using ComplianceLib.ViewModels.Menu;
using ComplianceLib.Views.Common;
using ComplianceLib.Views.Menu;
using Xamarin.Forms;

namespace Compliance.ViewModels.Common
{
    public class SingleDeviceSetupModel : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Set from the Snapshot0 response and left null when no known device type matches, which
        /// NFCClosed reports as unsupported.
        /// </summary>
        IDevice _device;
        /// <summary>
        /// Responses received, compared in NFCClosed with _expected_responses; both are reset in
        /// PrepareNFCMessages.
        /// </summary>
        int _count_responses;
        int _expected_responses;
        bool _ShowTap;

        /// <summary>
        /// Replaced on every NFC exchange; its device type, serial and versions feed _device.
        /// </summary>
        public Snapshot0 Snapshot0 { get; set; }
        public List<SensorSnapshot> SensorSnapshots { get; set; }

        /// <summary>
        /// Responses in arrival order, stored as the device's Messages on success.
        /// </summary>
        List<ICommsMessage> _received;

        public SingleDeviceSetupModel() : base()
        {
            Title = Language.ResX.AppResources.Single_Device_Setup;

            Exit = new Command(async () => { LoadHomeView(true); });
            // Back loads home with false, unlike Exit, and then pops up the menu for the current
            // access level.
            Back = new Command(() => {
                LoadHomeView(false);
                // Show menu
                var items = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<MenuView>(), items);
            });
        }
        
        bool IsDevicepresent()
        {
            // Return if device is the right device type
            if (ComplianceData.Globals.IsEnforcer && USBComms.PingEnforcer.Instance.SensorState.State.Lid) {
                // present
                return true;
            }
            else return false;
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            IgnoreLid = true;
            if (IsDevicepresent())
            {
                ShowTap = false;
                // Returning false stops the timer after its first tick, so NFC starts just once.
                Device.StartTimer(new TimeSpan(0, 0, 1), () => {
                    NFC.StartNFC();
                    return false;
                });
            }
            else
            {
                ShowTap = true;
            }
        }

        public bool ShowTap
        {
            get { return _ShowTap; }
            set { SetProperty(ref _ShowTap, value);  }
        }

        // This special to this page
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            // A new list per exchange keeps responses from an earlier read out of this one.
            _received = new List<ICommsMessage>();

            if (ComplianceData.Globals.IsEnforcer) {
                DependencyService.Get<NFCComms.IST25Communicator>().LockAbort = true;
            }

            // Messages from the base are sent but not counted in _expected_responses; only
            // Snapshot0 and its follow-ups are.
            var messages = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;

            Snapshot0 = new Snapshot0();
            Snapshot0.MessageResponse += Snapshot0_MessageResponse;
            messages.Add(Snapshot0);
            _expected_responses++;

            return messages;
        }

        /// <summary>
        /// Handles snapshot0 messages
        /// </summary>
        void Snapshot0_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got snapshot0 in ViewModel", "Snapshot0_MessageResponse", "/Users/developer/Projects/app/ComplianceLib/ViewModels/Common/SingleDeviceSetupModel.cs", 110);

            _received.Add(m);
            _count_responses++;

            SensorSnapshots = new List<SensorSnapshot>();
            // The first registered device whose type equals the reported type is used.
            _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == Snapshot0.DeviceType.Device);
            if (_device != null)
            {

                // The matched device object is updated in place, so these values stay on it.
                _device.SerialNumber = Snapshot0.SerialNumber.Setting;
                _device.VersionNumber = Snapshot0.VersionNumbers.FirmwareVersion;
                ComplianceDebug.Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber.ToString(), "Snapshot0_MessageResponse", "/Users/developer/Projects/app/ComplianceLib/ViewModels/Common/SingleDeviceSetupModel.cs", 121);

                // and follow up with all its sensors
                for (int i = 0; i < _device.SensorSlots.Count; i += 2)
                {
                    // Always pairs
                    var s = new SensorSnapshot
                    {
                        SensorPair = (byte)(i / 2)
                    };
                    SensorSnapshots.Add(s);
                    s.MessageResponse += SensorSnapshot_MessageResponse;
                    Snapshot0.FollowUpMessages.Add(s);
                    // Slots are taken in pairs by stepping i by 2, so 4 slots give pairs 0 and 1,
                    // and 5 slots give pairs 0, 1 and 2.
                    _expected_responses++;

                }

                // And all its device messages
                foreach (var dm in _device.DeviceSetupMessages)
                {
                    // Setup messages belong to the reused device object, so their state carries
                    // over between reads.
                    if (dm is SendableCommsMessage) {
                        (dm as SendableCommsMessage).Sending = false;
                    }
                    Snapshot0.FollowUpMessages.Add(dm);
                    // Dropping earlier handlers first stops repeated reads from stacking
                    // subscriptions and counting one response more than once.
                    dm.RemoveAllMessageResponseHandlers();
                    dm.MessageResponse += Dm_MessageResponse;
                    _expected_responses++;
                }

                // For example, 4 sensor slots and 3 setup messages give 1 + 2 + 3 = 6 expected
                // responses.
                ComplianceDebug.Log.Debug("Follow up " + _expected_responses.ToString(), "Snapshot0_MessageResponse", "/Users/developer/Projects/app/ComplianceLib/ViewModels/Common/SingleDeviceSetupModel.cs", 142);

            }
        }

        void Dm_MessageResponse(ICommsMessage m)
        {
            _received.Add(m);
            _count_responses++;
            ComplianceDebug.Log.Debug("Got device message: " + m.GetType().Name, "Dm_MessageResponse", "/Users/developer/Projects/app/ComplianceLib/ViewModels/Common/SingleDeviceSetupModel.cs", 153);
        }

        /// <summary>
        /// A response that is not a SensorSnapshot is ignored and not counted, so the exchange ends
        /// short of _expected_responses.
        /// </summary>
        void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            // Make sure the sensors are right
            if (m is SensorSnapshot)
            {
                (m as SensorSnapshot).ResolveSensorDefinitions(_device);
                _received.Add(m);
                _count_responses++;
                ComplianceDebug.Log.Debug("Got sensorsnapshot " + (m as SensorSnapshot).SensorPair.ToString() + " in ViewModel", "SensorSnapshot_MessageResponse", "/Users/developer/Projects/app/ComplianceLib/ViewModels/Common/SingleDeviceSetupModel.cs", 163);
            }
        }
        /// <summary>
        /// Success means at least as many responses as expected. If Snapshot0 never answered, the
        /// count stays at 0 against 1.
        /// </summary>
        public override async void NFCClosed(ICommsMessage failMessage)
        {
            ComplianceDebug.Log.Debug("NFCClosed", "NFCClosed", "/Users/developer/Projects/app/ComplianceLib/ViewModels/Common/SingleDeviceSetupModel.cs", 169);
            // NFC has been closed
            if (_count_responses >= _expected_responses) {
                // All ok
                if (_device == null)
                {
                    // Only Snapshot0 was expected here, so it arrived but matched no device type.
                    Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.UnsupportedDeviceType);
                    ShowTap = true;
                }
                else
                {

                    // The device takes the collected responses, is flagged as real and made
                    // current, and has its changes cleared before its settings page loads.
                    _device.Messages = _received;
                    _device.isRealDevice = true;
                    await CommonDevice.Globals.SetCurrentDevice(_device);

                    _device.ClearChanges();

                    _pageContainer.LoadContent(PageFactory.Instance.GetView<DeviceSettingView>(), _device, false);
                }

            } else
            {
                // All NOT ok
                if (failMessage != null)
                {
                    ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
                }
                else
                {
                    Popups.UserAlerts.AlertUserWait("Communication with device failed to complete");
                }
                ShowTap = true;

            }
            
            // The base handler runs last on every path.
            base.NFCClosed(failMessage);
        }
    }
}
