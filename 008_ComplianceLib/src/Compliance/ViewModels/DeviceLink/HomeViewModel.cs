/*
 * Runs an NFC scan of a device and collects its replies. PrepareNFCMessages queues a Snapshot0 and
 * an ExpiryConfig message. Once Snapshot0 is parsed, its handler finds the matching IDevice and
 * chains follow-up messages onto it: a clock correction, service info, event-log pages, sensor
 * snapshots, compliance checks and post-scan messages. Each handler unsubscribes itself and counts
 * the reply, and all but the RTC handler keep the message in _received. NFCClosed compares the
 * reply count with the expected count and either hands the messages to the device and navigates,
 * or reports a failure. Open loads the config, sets the cloud globals and tracks the BLE
 * connection for binding.
 */
using Compliance.Data;
using CommonComms;
using ComplianceCloud;
using Compliance.Views;
using Compliance.Interfaces;
using Xamarin.Forms;
using System;
using System.Linq;
using ComplianceInterfaces;
using System.Collections.Generic;
using UIBits;
using Syncfusion.SfDataGrid.XForms;
using Language.ResX;
using ComplianceLib.Views.DeviceLink;
using DeviceFactory;
using BLEComms;

namespace Compliance.ViewModels.DeviceLink
{
    public class HomeViewModel : BaseViewWithMenuAndNFC
    {




        private ImageSource _BluetoothIcon;
        public Command FactoryReset { get; set; }
        public Command Bluetooth { get; set; }

        /// <summary>
        /// Counts the replies whose handlers have run during the current scan. NFCClosed treats the
        /// scan as complete only when this reaches _expected_responses.
        /// </summary>
        private int _count_responses;
        /// <summary>
        /// Grows by one for each message queued with a counting handler. For example, Snapshot0 and
        /// ExpiryConfig give 2, a clock correction adds 1, and four sensors add 2 pairs, for a
        /// total of 5.
        /// </summary>
        private int _expected_responses;
        /// <summary>
        /// Stays null until the Snapshot0 handler finds a device of the reported type. A null value
        /// at close means the device type is unsupported.
        /// </summary>
        private IDevice _device;
        private List<ICommsMessage> _received;
        /// <summary>
        /// Read from the ASSIGN_CHECK setting on each Open. It decides whether a scanned device
        /// with no user goes to the AssignUser page.
        /// </summary>
        private bool _assign_check;

        public HomeViewModel()
        {
            Title = AppResources.Device_Link;
            BluetoothIcon = ImageFactory.Instance.GetImage("UIBits.Assets.Bluetooth-logo.png");
            // Awaits the data reset and the device type of -1 before loading the initial setup
            // view, so that view starts from the reset state.
            FactoryReset = new Command(async () =>
            {
                await Compliance.Data.Factory.FactoryReset();
                await ComplianceData.Globals.SetDeviceType(-1);
                _pageContainer.LoadContent(InitialSetupView.create());
            });
            Bluetooth = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.DeviceLink.LiveReading>());
            });
        }


        



        /// <summary>
        /// utilise Snapshot0 to see what we have got
        /// we need to find out how many responses we have got then check if they have all come back at the end of the NFC operation
        /// the message responses are set to the actions that will update our data from the parsed snapshot zero command
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            // Resets the per-scan counters. The expected count starts at 1 for Snapshot0 and rises
            // with every message added below.
            _count_responses = 0;
            var messages = base.PrepareNFCMessages();
            // A new Snapshot0 is made for each scan and kept in the property, so the handlers and
            // NFCClosed read the values parsed in this scan.
            Snapshot0 = new Snapshot0();
            Snapshot0.MessageResponse += Snapshot0_MessageResponse;
            messages.Add(Snapshot0);
            _expected_responses = 1;

            var e = new ExpiryConfig();
            e.MessageResponse += Expiry_config_MessageResponse;
            messages.Add(e);
            _expected_responses++;

            // A fresh list for each scan, so messages from an earlier scan are never handed to the
            // device.
            _received = new List<ICommsMessage>();

            return messages;
        }

        /// <summary>
        /// the responses are counted in the next few methods
        /// the message response events inform the listener once the parsing is done
        /// these events are removed after they have been counted as any old events could trigger if responses were later to come back
        /// (but obviously they won't after NFC has been closed and we first remove these event handlers, others later as we nreed the data)
        /// </summary>
        private void Rtc_MessageResponse(ICommsMessage m)
        {
            // The clock-correction reply is counted but not stored, so it is left out of the
            // messages given to the device.
            m.MessageResponse -= Rtc_MessageResponse;
            _count_responses++;
        }

        private void Expiry_config_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Expiry_config_MessageResponse;
            _count_responses++;
            _received.Add(m);
        }

        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got snapshot0 in ViewModel");
            m.MessageResponse -= Snapshot0_MessageResponse;
            _count_responses++;
            _received.Add(m);

            // Takes the first factory device whose type matches the snapshot. With no match, no
            // follow-ups are queued, and NFCClosed reports the unsupported type once both initial
            // replies arrive.
            _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == Snapshot0.DeviceType.Device);
            if (_device != null)
            {
                _device.SerialNumber = Snapshot0.SerialNumber.Setting;
                _device.VersionNumber = Snapshot0.VersionNumbers.FirmwareVersion;
                ComplianceDebug.Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber);
                _device.ConnectActions();

                //RTC Start
                var deviceTime = Snapshot0.RTC.DateTime;
                // The result is positive when the device clock runs ahead of the phone.
                var secsDiff = deviceTime.Subtract(DateTime.Now);
                //360Pro sometimes has a slow clock, so if it is more than 10 seconds offset from the current time, 
                //then set the time to the current time. We don't need millisecond precision here. 
                if (Math.Abs(secsDiff.TotalSeconds) > 10)
                {
                    RTC new_rtc = new RTC();
                    new_rtc.DateTime = DateTime.Now;
                    new_rtc.Sending = true;
                    new_rtc.MessageResponse += Rtc_MessageResponse;
                    _expected_responses++;
                    Snapshot0.FollowUpMessages.Add(new_rtc);
                }

                //If device has battery health calculator
                if (_device.hasHealth)
                {
                    //Service Info
                    ServiceInformation service_info = new ServiceInformation();
                    service_info.MessageResponse += Service_info_MessageResponse;
                    _expected_responses++;
                    Snapshot0.FollowUpMessages.Add(service_info);
                }
                //EventLog
                foreach (ICommsMessage evt in _device.EventLogMessages)
                {
                    // These message objects belong to the device and are reused across scans.
                    // Their old follow-ups and handlers are cleared first, so stale chains do not
                    // run and replies are not counted twice.
                    evt.FollowUpMessages.Clear();
                    evt.RemoveAllMessageResponseHandlers();
                    evt.MessageResponse += Evt_message_MessageResponse;
                    Snapshot0.FollowUpMessages.Add(evt);
                    _expected_responses++;
                }
                //SensorSnapshots
                for (int pair = 0; pair < Snapshot0.NumberOfSensors; pair += 2)
                {
                    var s_snap = new SensorSnapshot() { SensorPair = (byte)(pair / 2) };
                    s_snap.MessageResponse += SensorSnapshot_MessageResponse;
                    Snapshot0.FollowUpMessages.Add(s_snap);
                    _expected_responses++;
                }
                if (_device.ComplianceCheckMessages != null)
                {
                    foreach (Type cm in _device.ComplianceCheckMessages)
                    {
                        // The compliance-check entries are types, not instances, so a fresh
                        // message is built from each one with its parameterless constructor on
                        // every scan.
                        object msg = Activator.CreateInstance(cm);
                        (msg as ICommsMessage).MessageResponse += cm_MessageResponse;
                        Snapshot0.FollowUpMessages.Add(msg as ICommsMessage);
                        _expected_responses++;
                    }
                }

                if (_device.PostScanMessages != null)
                {
                    foreach (ICommsMessage pm in _device.PostScanMessages)
                    {
                        // Post-scan messages are also reused device objects, so every earlier
                        // handler is removed before the counting handler is attached.
                        pm.RemoveAllMessageResponseHandlers();
                        pm.MessageResponse += Pm_MessageResponse;
                        Snapshot0.FollowUpMessages.Add(pm);
                        _expected_responses++;
                    }
                }
            }
        }

        private void cm_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= cm_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        private void Pm_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Pm_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        private void Service_info_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got Service Info response in ViewModel");
            m.MessageResponse -= Service_info_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        private void Evt_message_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got eventlog response in ViewModel");
            m.MessageResponse -= Evt_message_MessageResponse;
            _received.Add(m);
            _count_responses++;
            // Pages through the event log. While the device needs more events, a new message of
            // the same type with the next offset, for example 3 then 4, is chained onto this one.
            // The expected count rises with it, so the close check waits for the whole chain.
            if (m is IEventLogMessage)
            {
                var e = m as IEventLogMessage;
                if (e.MoreEventsNeeded(_device))
                {
                    // Clears any earlier follow-ups so that only the next page is chained.
                    m.FollowUpMessages.Clear();
                    ICommsMessage new_evt = (ICommsMessage)Activator.CreateInstance(m.GetType());
                    ((new_evt as IEventLogMessage).Offset) = (ushort)(e.Offset + 1);
                    (new_evt as SendableCommsMessage).Sending = true;
                    new_evt.MessageResponse += Evt_message_MessageResponse;
                    _expected_responses++;
                    m.FollowUpMessages.Add(new_evt);
                }
            }
        }

        private void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            // Counted before the type check, so a reply of another type still completes the count.
            _count_responses++;
            m.MessageResponse -= SensorSnapshot_MessageResponse;
            _received.Add(m);
            if (m is SensorSnapshot)
            {
                (m as SensorSnapshot).ResolveSensorDefinitions(_device);
                ComplianceDebug.Log.Debug("Got sensorsnapshot " + ((SensorSnapshot)m).SensorPair + " in ViewModel");
            }
        }

        public Snapshot0 Snapshot0 { get; set; }



        

        private DeviceLinkConfig _Config;
        public DeviceLinkConfig Config
        {
            get { return _Config; }
            set
            {
                // Company and Station are read from Config, so their bound values are refreshed
                // along with it.
                SetProperty(ref _Config, value);
                OnPropertyChanged(nameof(Company));
                OnPropertyChanged(nameof(Station));
            }
        }

        public bool IsBLEConnected => Helper.IsConnected;
        /// <summary>
        /// Empty when nothing is connected. Otherwise the connected device is cast to
        /// Compliance.Data.Device to read its serial number.
        /// </summary>
        public string BLEDeviceSerialNumber => Helper.ConnectedDevice == null? "" : ((Compliance.Data.Device)Helper.ConnectedDevice).SerialNumber;

        public override async void NFCClosed(ICommsMessage failMessage)
        {
            ComplianceDebug.Log.Debug("NFCClosed");
            // The scan counts as complete only when every message that was queued with a counting
            // handler has replied.
            if (_count_responses >= _expected_responses)
            {
                if (_device == null)
                {
                    Popups.UserAlerts.AlertUserWait(AppResources.UnsupportedDeviceType);
                }
                else
                {
                    //Load up all our messages into the device for later use
                    _device.Messages = _received;
                    _device.isRealDevice = true;
                    await CommonDevice.Globals.SetCurrentDevice(_device);
                    _device.ProcessEvents();
                    _device.ClearChanges();
                    //if we need to assign the device after scanning
                    if (_assign_check && string.IsNullOrEmpty(Snapshot0.UserID.Setting))
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.AssignUser>(), _device); //We are on page we want no replace
                    }
                    else
                    {
                        Compliance.Data.Device.SetDeviceUser(_device, Snapshot0.UserID.Setting);
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.ComplianceViews.ComplianceView>(), _device); //We are on page we want no replace
                    }
                }
            }
            else
            {
                // Shows the specific failed message when NFC provides one, and a generic alert
                // otherwise.
                if (failMessage != null)
                    ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
                else
                    Popups.UserAlerts.AlertUserWait("Communication with device failed to complete");

            }
        }

        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            // The config is loaded only when no page data is passed in. Otherwise the existing
            // Config is kept.
            if (page_data == null)
            {
                Config = await DeviceLinkConfig.Load();
            }

            ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
            ComplianceCloud.Globals.ServerURL = Config.ServerURL;
            ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;
            _assign_check = (await new Configuration().GetSettingAsBool(Configuration.SettingTypes.ASSIGN_CHECK));
            base.Open(pageContainer, page_data);
            OnPropertyChanged(nameof(IsBLEConnected));
            OnPropertyChanged(nameof(BLEDeviceSerialNumber));

            // Removing the handler before adding it keeps repeated Open calls from attaching it
            // more than once.
            Helper.ConnectionStatusChanged -= Helper_ConnectionStatusChanged;
            Helper.ConnectionStatusChanged += Helper_ConnectionStatusChanged;
        }

        private void Helper_ConnectionStatusChanged(bool connected)
        {
            // Status changes may arrive off the UI thread, so the property notifications are
            // raised on the main thread.
            Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(nameof(IsBLEConnected));
                OnPropertyChanged(nameof(BLEDeviceSerialNumber));
            });
        }

        public ImageSource BluetoothIcon
        {
            get { return _BluetoothIcon; }
            set { SetProperty(ref _BluetoothIcon, value); }
        }
        public string Station
        {
            get
            {
                // Returns an empty string until a config has been loaded, and Company does the
                // same.
                if (Config == null)
                    return "";
                return Config.StationName;
            }
        }

        public string Company
        {
            get
            {
                if (Config == null)
                    return "";
                return Config.CompanyName;
            }
        }
    }
}
