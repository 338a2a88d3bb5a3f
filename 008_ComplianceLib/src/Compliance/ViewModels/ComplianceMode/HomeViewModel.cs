/*
 * Runs one NFC scan of a device in compliance mode and routes the result to the next page. The
 * first batch sends a snapshot-0 read and an expiry-config read. When the snapshot arrives, its
 * device type picks a device model, and follow-up messages are chained onto the snapshot. Each
 * message added raises _expected_responses, and each reply handler unsubscribes itself and raises
 * _count_responses. When the session closes, NFCClosed compares the two counters and either hands
 * the collected replies to the device and opens the next view, or shows a failure.
 */
namespace Compliance.ViewModels.ComplianceMode
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BLEComms;
    using CommonComms;
    using Compliance.Data;
    using Compliance.Interfaces;
    using Compliance.Popups;
    using Compliance.Views;
    using ComplianceDebug;
    using ComplianceInterfaces;
    using DeviceFactory;
    using UIBits;
    using Xamarin.Forms;

    public class HomeViewModel : BaseViewWithMenuAndNFC
    {
        /// <summary>
        /// Replies received in the current scan; reset in PrepareNFCMessages and checked against
        /// _expected_responses in NFCClosed.
        /// </summary>
        int _count_responses;
        /// <summary>
        /// Number of replies the scan waits for; it keeps growing while replies arrive, as
        /// follow-ups and extra event-log pages are added.
        /// </summary>
        int _expected_responses;

        /// <summary>
        /// Device model matched from the snapshot-0 device type; set to null when no registered
        /// model matches, which NFCClosed reports as an unsupported device type.
        /// </summary>
        IDevice _device;

        /// <summary>
        /// Replies collected for the device; assigned to the device's Messages only when the scan
        /// succeeds.
        /// </summary>
        List<ICommsMessage> _received;

        public Command FactoryReset { get; set; }

        public HomeViewModel()
        {
            this.Title = Language.ResX.AppResources.Compliance_Reader;
            this.TapImage = ImageFactory.Instance.GetImage("UIBits.Assets.tap.png");
            // The steps are awaited in order, so the setup view loads only after the reset and the
            // device-type update have both finished.
            this.FactoryReset = new Command(async () =>
            {
                await Data.Factory.FactoryReset();
                await ComplianceData.Globals.SetDeviceType(-1);
                _pageContainer.LoadContent(InitialSetupView.create());
            });
        }

        /// <summary>
        /// Only snapshot 0 and expiry config are counted here, not the base messages, so a scan
        /// with no follow-ups needs exactly 2 replies.
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            _count_responses = 0;
            List<ICommsMessage> result = base.PrepareNFCMessages();

            this.Snapshot0 = new Snapshot0();
            this.Snapshot0.MessageResponse += Snapshot0_MessageResponse;
            result.Add(this.Snapshot0);
            _expected_responses = 1;

            ExpiryConfig expconfig = new ExpiryConfig();
            expconfig.MessageResponse += Expiry_config_MessageResponse;
            result.Add(expconfig);
            _expected_responses++;

            // Recreated for each scan so replies from an earlier scan are never passed to the
            // device.
            _received = new List<ICommsMessage>();
            return result;
        }

        /// <summary>
        /// The clock-write reply only counts toward the total; unlike the other replies it is not
        /// added to _received.
        /// </summary>
        void Rtc_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Rtc_MessageResponse;
            _count_responses++;
        }


        void Expiry_config_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Expiry_config_MessageResponse;
            _count_responses++;
            _received.Add(m);
        }

        /// <summary>
        /// Follow-ups are added to the snapshot's FollowUpMessages in a fixed order: clock write,
        /// service info, event logs, sensor pairs, compliance checks, post-scan reads. With no
        /// matching model nothing is added, and the expected count stays at 2.
        /// </summary>
        void Snapshot0_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got snapshot0 in ViewModel");
            m.MessageResponse -= Snapshot0_MessageResponse;
            _count_responses++;
            _received.Add(m);

            // The first registered device whose DeviceType equals the snapshot's device type wins.
            this._device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == this.Snapshot0.DeviceType.Device);

            if (this._device != null)
            {
                this._device.SerialNumber = this.Snapshot0.SerialNumber.Setting;
                this._device.VersionNumber = this.Snapshot0.VersionNumbers.FirmwareVersion;
                Log.Debug("Got " + this._device.Name + " serial " + this._device.SerialNumber + " version " + this._device.VersionNumber);
                this._device.ConnectActions();
                // Drift is measured in either direction. For example, a device clock at 12:00:15
                // against a phone time of 12:00:00 gives 15 seconds, so a clock write is queued; a
                // drift of exactly 10 seconds is not.
                DateTime t = this.Snapshot0.RTC.DateTime;
                TimeSpan timediff = t.Subtract(DateTime.Now);
                if (Math.Abs(timediff.TotalSeconds) > 10)
                {
                    RTC rtc = new RTC() { DateTime = DateTime.Now, Sending = true };
                    rtc.MessageResponse += Rtc_MessageResponse;
                    this.Snapshot0.FollowUpMessages.Add(rtc);
                    _expected_responses++;

                }
                
                // Only devices flagged hasHealth get a service-information read.
                if(_device.hasHealth)
                {
                    ServiceInformation serviceInformation = new ServiceInformation();
                    serviceInformation.MessageResponse += Service_info_MessageResponse;
                    _expected_responses++;
                    this.Snapshot0.FollowUpMessages.Add(serviceInformation);
                 }
                 

                // Event-log messages are instances owned by the device model, so existing handlers
                // are removed first and only this view model's handler reacts to them.
                foreach (ICommsMessage evt in this._device.EventLogMessages)
                {
                    
                    evt.RemoveAllMessageResponseHandlers();
                    evt.MessageResponse += Evt_message_MessageResponse;
                    this.Snapshot0.FollowUpMessages.Add(evt);
                    _expected_responses++;
                }

                // One sensor snapshot per pair of sensors. For example, NumberOfSensors 5 gives
                // pair values 0, 2 and 4, which become SensorPair 0, 1 and 2; an odd count rounds
                // up.
                for (int pair = 0; pair < this.Snapshot0.NumberOfSensors; pair += 2)
                {
                    SensorSnapshot ss = new SensorSnapshot() { SensorPair = (byte)(pair / 2) };
                    ss.MessageResponse += SensorSnapshot_MessageResponse;
                    this.Snapshot0.FollowUpMessages.Add(ss);
                    _expected_responses++;
                }

                if (_device.ComplianceCheckMessages != null)
                {

                    // Compliance checks are listed as types and created by reflection, so each
                    // type needs a public parameterless constructor.
                    foreach (Type cm in _device.ComplianceCheckMessages)
                    {
                        ICommsMessage created_message = Activator.CreateInstance(cm) as ICommsMessage;
                        created_message.MessageResponse += cm_MessageResponse;
                        this.Snapshot0.FollowUpMessages.Add(created_message);
                        _expected_responses++;
                    }
                }

                if (_device.PostScanMessages != null)
                {
                    // As with event logs, these reused device-owned messages have their earlier
                    // handlers cleared before this one is attached.
                    foreach (ICommsMessage pm in _device.PostScanMessages)
                    {
                        pm.RemoveAllMessageResponseHandlers();
                        pm.MessageResponse += Pm_MessageResponse;
                        this.Snapshot0.FollowUpMessages.Add(pm);
                        _expected_responses++;
                    }
                }
            }
        }

        void cm_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= cm_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        void Pm_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Pm_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        void Service_info_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got Service Info response in ViewModel");
            m.MessageResponse -= Service_info_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        /// <summary>
        /// When the device still has events to read, the follow-up list is replaced by a single new
        /// message of the same type at the next offset. It is counted as expected and handled by
        /// this same method. For example, a reply at Offset 3 queues Offset 4, and this repeats
        /// until MoreEventsNeeded returns false.
        /// </summary>
        void Evt_message_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got eventlog response in ViewModel");
            m.MessageResponse -= Evt_message_MessageResponse;
            _received.Add(m);
            _count_responses++;

            if (m is IEventLogMessage)
            {
                IEventLogMessage received_message = m as IEventLogMessage;
                if (received_message.MoreEventsNeeded(this._device))
                {
                    // Cleared so the next page is the only message that follows this reply.
                    m.FollowUpMessages.Clear();
                    ICommsMessage created_message = Activator.CreateInstance(m.GetType()) as ICommsMessage;
                    (created_message as IEventLogMessage).Offset = (ushort)(received_message.Offset + 1);
                    (created_message as SendableCommsMessage).Sending = true;
                    created_message.MessageResponse += Evt_message_MessageResponse;
                    _expected_responses++;
                    m.FollowUpMessages.Add(created_message);

                }
            }
        }

        void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            m.MessageResponse -= SensorSnapshot_MessageResponse;
            _received.Add(m);
            // Sensor definitions are resolved against the matched device model, which was set when
            // snapshot 0 arrived before this reply.
            if (m is SensorSnapshot)
            {
                ((SensorSnapshot)m).ResolveSensorDefinitions(this._device);
                Log.Debug("Got sensorsnapshot " + ((SensorSnapshot)m).SensorPair.ToString() + " in ViewModel");
            }
        }

        /// <summary>
        /// Snapshot of the current scan. Its device type, serial, version, clock, sensor count and
        /// user ID drive the follow-up chain and NFCClosed.
        /// </summary>
        public Snapshot0 Snapshot0 { get; set; }

        Data.ComplianceConfig _Config;
        /// <summary>
        /// Station and Location read from Config, so their change notices are raised here too.
        /// </summary>
        public Data.ComplianceConfig Config
        {
            get { return _Config; }
            set
            {
                SetProperty(ref _Config, value);
                this.OnPropertyChanged("Location");
                this.OnPropertyChanged("Station");
            }
        }

        /// <summary>
        /// ASSIGN_CHECK setting read on Open. When true, a device with an empty user ID is sent to
        /// the assign-user view.
        /// </summary>
        bool _assign_check;

        /// <summary>
        /// Saved configuration is loaded only when no page data is given. Its URLs and device UID
        /// are copied to the cloud globals before the base Open runs.
        /// </summary>
        public override async void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            if (page_data == null)
            {
                this.Config = await Data.ComplianceConfig.Load();
            }

            ComplianceCloud.Globals.ComplianceURL = this.Config.ComplianceURL;
            ComplianceCloud.Globals.ServerURL = this.Config.ServerURL;
            ComplianceCloud.Globals.DeviceUID = this.Config.DeviceUID;

            base.Open(pageContainer, page_data);
            // Read asynchronously, so the flag may still hold its earlier value until this await
            // completes.
            _assign_check = await new Data.Configuration().GetSettingAsBool(Data.Configuration.SettingTypes.ASSIGN_CHECK);
            base.Open(pageContainer, page_data);
        }

        public string Station
        {
            get
            {
                if (this.Config == null) return "";
                return this.Config.StationName;

            }
        }

        public string Location
        {
            get
            {
                if (this.Config == null) return "";
                return this.Config.Location;

            }
        }

        /// <summary>
        /// Success depends only on the counters. For example, snapshot, expiry, one clock write and
        /// two sensor pairs make 5 expected replies; closing after 4 shows the failure path.
        /// </summary>
        public override async void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            if (_count_responses >= _expected_responses)
            {
                if (this._device == null)
                {
                    UserAlerts.AlertUserWait(Language.ResX.AppResources.UnsupportedDeviceType);
                }
                else
                {
                    // The device gets the collected replies and becomes the current device, and
                    // its events are processed and its changes cleared, all before any navigation.
                    this._device.Messages = _received;
                    this._device.isRealDevice = true;
                    await CommonDevice.Globals.SetCurrentDevice(_device);
                    this._device.ProcessEvents();
                    this._device.ClearChanges();
                    if (_assign_check && string.IsNullOrEmpty(this.Snapshot0.UserID.Setting))
                    {
              
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.AssignUser>(), this._device);
                    }
                    else
                    {
                        // The snapshot's user ID is recorded against the device even when it is
                        // empty, which happens when ASSIGN_CHECK is off.
                        Data.Device.SetDeviceUser(this._device, this.Snapshot0.UserID.Setting);
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.ComplianceView>(), this._device);
                    }
                  
                }
            }
            else
            {
                //Failed, show fail popup
                if (failMessage != null)
                {
                    ComplianceLib.Popups.NFCFailPopup.Show(failMessage);

                }
                else
                {
                    UserAlerts.AlertUserWait("Communication with device failed to complete");
                }
            }
             
        }

    }
}
