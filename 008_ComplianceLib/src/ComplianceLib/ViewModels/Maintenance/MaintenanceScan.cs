/*
 * Reads a device over NFC for maintenance. PrepareNFCMessages resets the counters and queues
 * Snapshot0. When Snapshot0's reply arrives, the device is looked up by type, and follow-up
 * messages are queued for each sensor pair, Snapshot1, PumpConfig, DeviceType and the device's own
 * maintenance messages. Each queued message raises _expected_responses, and each matching reply is
 * stored in _received and raises _count_responses. NFCClosed compares the two counts: when they
 * match it makes the device current with the received messages and opens the maintenance detail
 * page; otherwise it reports the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommonComms;
using Compliance;
using Compliance.Interfaces;
using ComplianceData;
using ComplianceInterfaces;
using ComplianceLib.Views.Maintenance;
using ComplianceLib.Views.Menu;
using ComplianceLib.ViewModels.Menu;
using DeviceFactory;
using Compliance.Data;
using Compliance.Popups;
using Language.ResX;
using Xamarin.Forms;
using CommonDevice;
using ComplianceDebug;
using ComplianceLib.Popups;
using Compliance.ViewModels;

namespace ComplianceLib.ViewModels.Maintenance
{
    public class MaintenanceScan : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Not cleared by PrepareNFCMessages; it is replaced only when a Snapshot0 reply arrives.
        /// </summary>
        private IDevice _device = null;
        private int _count_responses;
        private int _expected_responses;
        private List<ICommsMessage> _received;

        public Snapshot0 Snapshot0 { get; set; }

        public List<SensorSnapshot> SensorSnapshots { get; set; }

        public MaintenanceScan() : base()
        {
            this.Title = AppResources.Maintenance;
            this.Exit = new Command(() =>
            {
                LoadHomeView(true);
            });

            this.Back = new Command(() =>
            {
                LoadHomeView(false);
                var accesslevel = ComplianceData.Globals.AccessLevel;
                if (accesslevel != ComplianceData.Password.PasswordUses.None)
                {
                    var menus = Menu.Menu.GetMenu(accesslevel);
                    _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<MenuView>(), menus);
                }
            });
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Set after base.Open, so this value is the one in force for this page.
            IgnoreLid = true;
        }

        // Will configure this VM to produce the collection of messages to send
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            // Per-scan state is reset here. Messages added by base.PrepareNFCMessages are not
            // counted, so Snapshot0 is the only expected reply at first.
            _received = new List<ICommsMessage>();
            var messageList = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;
            Snapshot0 = new Snapshot0();

            Snapshot0.MessageResponse += Snapshot0_MessageResponse;
            messageList.Add(Snapshot0);
            _expected_responses++;
            return messageList;
        }

        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got snapshot0 in ViewModel");
            _received.Add(m);
            _count_responses++;
            SensorSnapshots = new List<SensorSnapshot>();
            // If no known device matches the reported type, _device is null and no follow-ups are
            // queued. Expected and received then both stay at 1, and NFCClosed reports an
            // unsupported device.
            _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == Snapshot0.DeviceType.Device);
            if (_device != null)
            {
                _device.SerialNumber = Snapshot0.SerialNumber.Setting;
                _device.VersionNumber = Snapshot0.VersionNumbers.FirmwareVersion;
                Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber.ToString());
                if (_device.hasMaintenance)
                {
                    // One SensorSnapshot per pair of slots: i steps by 2 and SensorPair is i/2.
                    // Five slots give i = 0, 2, 4, so pairs 0, 1 and 2 (three messages); four
                    // slots give two.
                    for (int i = 0; i < _device.SensorSlots.Count; i += 2)
                    {
                        var ssm = new SensorSnapshot();
                        ssm.SensorPair = (byte)(i / 2);
                        SensorSnapshots.Add(ssm);

                        ssm.MessageResponse += SensorSnapshot_MessageResponse;
                        Snapshot0.FollowUpMessages.Add(ssm);
                        _expected_responses++;
                    }

                    // One Snapshot1 serves both the battery and the PCB, so it is counted once
                    // even when both are present.
                    if (_device.hasBattery || _device.hasPCB)
                    {
                        var s1 = new Snapshot1();
                        s1.MessageResponse += Snapshot1_MessageResponse;
                        Snapshot0.FollowUpMessages.Add(s1);
                        _expected_responses++;
                    }

                    if (_device.hasPump)
                    {
                        var pm = new PumpConfig();
                        pm.MessageResponse += PumpConfig_MessageResponse;
                        Snapshot0.FollowUpMessages.Add(pm);
                        _expected_responses++;
                    }

                    DeviceType ds = new DeviceType();
                    ds.MessageResponse += DeviceID_MessageResponse;
                    Snapshot0.FollowUpMessages.Add(ds);
                    _expected_responses++;

                    if (_device.MaintenanceMessages != null)
                    {
                        foreach (var msg in _device.MaintenanceMessages)
                        {
                            // Older handlers are removed first because these message objects
                            // belong to the shared device, and handlers from an earlier scan would
                            // otherwise fire again.
                            msg.RemoveAllMessageResponseHandlers();
                            msg.MessageResponse += Mm_MessageResponse;
                            Snapshot0.FollowUpMessages.Add(msg);
                            _expected_responses++;
                        }
                    }

                    Log.Debug("Follow up " + _expected_responses.ToString());
                }
            }
        }

        private void Mm_MessageResponse(ICommsMessage m)
        {
            // The handler unsubscribes itself, so each maintenance message is counted at most
            // once.
            m.MessageResponse -= Mm_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        private void DeviceID_MessageResponse(ICommsMessage m)
        {
            // Replies of other types are ignored and not counted, so they can never complete the
            // scan.
            if (m is DeviceType)
            {
                _received.Add(m);
                _count_responses++;
            }
        }

        private void PumpConfig_MessageResponse(ICommsMessage m)
        {
            if (m is PumpConfig)
            {
                _received.Add(m);
                _count_responses++;
            }
        }

        private void Snapshot1_MessageResponse(ICommsMessage m)
        {
            if (m is Snapshot1)
            {
                _received.Add(m);
                // Both Snapshot1 and its ServiceInformation go into _received, as two entries
                // counted as one reply.
                _received.Add((m as Snapshot1).ServiceInformation);
                _count_responses++;
            }
        }

        private void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            if (m is SensorSnapshot)
            {
                (m as SensorSnapshot).ResolveSensorDefinitions(_device);
                _received.Add(m);
                _count_responses++;
                Log.Debug("Got sensorsnapshot " + (m as SensorSnapshot).SensorPair.ToString() + " in ViewModel");
            }
        }

        // Now process the messages we expect to receive.
        // Will move to next screen if all received, or 
        // inform the user of what went (badly) wrong.
        public override async void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            // Using >= means extra replies do not fail the scan. For example, a maintenance device
            // with 4 slots, a battery, no pump and no extra messages expects 1 + 2 + 1 + 1 = 5
            // replies.
            if (_count_responses >= _expected_responses)
            {
                if (_device == null)
                {
                    UserAlerts.AlertUserWait(AppResources.UnsupportedDeviceType);
                }
                else
                {
                    if (_device.hasMaintenance == false)
                        UserAlerts.AlertUserWait(string.Format(AppResources.NoMaintenance, _device.Name));
                    else
                    {
                        // The messages and the real-device flag are set before the device becomes
                        // current. The health provider's link and the cleared changes come after,
                        // so the detail page starts with no pending edits.
                        _device.Messages = _received;
                        _device.isRealDevice = true;
                        await CommonDevice.Globals.SetCurrentDevice(_device);
                        _device.HealthProvider.Device = _device;
                        _device.ClearChanges();
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Maintenance.MaintenanceDetail>(), null);
                    }
                }
            }
            else
            {
                if(failMessage != null)
                {
                    NFCFailPopup.Show(failMessage);
                }
                else
                {
                    UserAlerts.AlertUserWait("Communication with device failed to complete");
                }
            }
            // Runs on every path, after any alert has been raised.
            base.NFCClosed(failMessage);
        }
    }
}
