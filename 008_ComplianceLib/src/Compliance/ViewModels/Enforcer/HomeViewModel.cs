/*
 * Drives the enforcer station's home screen: it waits for the lid to close with a device on the
 * NFC coil, reads the device over NFC, and opens the gas test page when every fitted sensor
 * matches a connected gas bottle. Lid and alarm reports arrive through EnforcerSensorUpdate and
 * EnforcerStatusUpdate, and the number in _lid_state records how far an insertion has got and
 * decides when RequestDeviceDetails runs. A read sends one Snapshot0 message, and its response
 * handler queues follow-up messages whose own handlers collect replies in the shared _received
 * list. When the communicator reports the exchange finished, the collected messages go to the
 * device, the sensor list is built against the gas test's bottles, and the result is shown as a
 * page change or an alert. Open subscribes to the tag service's events and Close removes them, so
 * each Open should be followed by a Close before the next Open, or the handlers are attached
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Compliance.Interfaces;
using Compliance.Views;
using Compliance.ViewModels.Enforcer;
using Xamarin.Forms;
using USBComms;
using Compliance.Views.Enforcer;
using CommonComms;
using DeviceFactory;
using NFCComms;
using ComplianceInterfaces;
using Compliance.Data;
using Rg.Plugins.Popup.Events;
using CommonDevice;
using Xamarin.Essentials;
using ComplianceLib;
using Language;

namespace Compliance.ViewModels.Enforcer
{
    /// <summary>
    /// Home page view model for the enforcer, combining the base menu and NFC behaviour with a
    /// lid-driven read of the inserted device.
    /// </summary>
    public class HomeViewModel : BaseViewWithMenuAndNFC
    {

        /// <summary>
        /// Station settings, loaded in Open when no page data is passed; Station and Company read
        /// from it and return empty text while it is null.
        /// </summary>
        EnforcerConfig _Config = null;
        public Command FactoryReset { get; set; }
        /// <summary>
        /// True between Open and Close; lid-closed reports are ignored while it is false.
        /// </summary>
        bool _isOpen;
        /// <summary>
        /// Makes Open attach the popup-state handler only on the first call, so repeated opens do
        /// not stack handlers.
        /// </summary>
        bool _first_open;
        /// <summary>
        /// Set while a menu popup is showing; lid events then neither start a read nor switch
        /// coils.
        /// </summary>
        bool _menu_popped;
        /// <summary>
        /// Guard against starting a second device read for the same insertion; cleared on open,
        /// close and lid open.
        /// </summary>
        bool _requesting_details;

        /// <summary>
        /// Sets up the title, the factory-reset command and the idle lid state.
        /// </summary>
        public HomeViewModel()
        {
            _first_open = true;

            Title = Language.ResX.AppResources.Enforcer;
            
            // Resets stored data, sets the device type to -1 and replaces this page with the
            // initial setup view.
            FactoryReset = new Command(async () =>
             {
                 await Compliance.Data.Factory.FactoryReset();
                 await ComplianceData.Globals.SetDeviceType(-1);
                 _pageContainer.LoadContent(InitialSetupView.create());
             });

            // State 0 means the lid is open or nothing has been read yet.
            _lid_state = 0;
            _requesting_details = false;
        }

        /// <summary>
        /// Bindable wrapper that raises change notification for Config.
        /// </summary>
        public EnforcerConfig Config
        {
            get { return _Config; }
            set
            {
                SetProperty(ref _Config, value, nameof(Config));
            }
        }

        /// <summary>
        /// Leaves the station on the tag coil and detaches the tag handlers, so a tag arriving
        /// after the page closes does not change this view.
        /// </summary>
        public override void Close()
        {
            _isOpen = false;
            _requesting_details = false;
            ComplianceDebug.Log.Debug("Closing HomeView");
            // Puts the station back on the tag coil so the next insertion can be detected.
            PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);

            IST25Communicator service = DependencyService.Get<NFCComms.IST25Communicator>();
            // A scan can only be running once the lid has been closed (state above 0), so only
            // then is it stopped and the prompt reset.
            if(_lid_state>0)
            {
                if (service != null)
                {    
                    service.StopScan();
                }
                Prompt = Language.ResX.AppResources.InsertDevice;
            }

            if (service != null)
            {
                service.ST25Arrived -= St_ST25Arrived;
                service.ST25Departed -= St_ST25Departed;
            }
                
            base.Close();
        }

        /// <summary>
        /// Resets the lid state and the alarm guard, loads the config, copies its cloud settings
        /// into the shared cloud globals, starts a fresh gas test and hooks the tag service.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            
            // Any insertion in progress before the page was opened is forgotten; the next
            // lid-closed report starts again from state 0.
            _lid_state = 0;

            ComplianceDebug.Log.Debug("Opening HomeView");
            _requesting_details = false;
            if (_first_open)
            {
                _first_open = false;
                _pageContainer.PopupStateChange += _pageContainer_PopupStateChange;

            }
            Prompt = Language.ResX.AppResources.InsertDevice;
            _invoking_alarm = false;
            // When page data is passed, the Config set earlier is kept.
            if (page_data == null)
            {
                Config = await EnforcerConfig.Load();
            }
            // These globals are read elsewhere for cloud calls, so they are refreshed on every
            // open.
            ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
            ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;
            ComplianceCloud.Globals.ServerURL = Config.ServerURL;
            // Not awaited, so the bottle list may still be filling after Open continues.
            InitGasTest();
            IST25Communicator service = DependencyService.Get<NFCComms.IST25Communicator>();
            if(service != null)
            {
                // Clears any abort lock and stops any running scan or transfer before the arrive
                // and depart handlers are attached.
                service.LockAbort = false;
                service.StopScan();
                service.Abort();
                service.ST25Arrived += St_ST25Arrived;
                service.ST25Departed += St_ST25Departed;
            }

            _isOpen = true;

            // An empty property name notifies bindings that every property changed, which
            // refreshes Station and Company after Config loads.
            OnPropertyChanged("");
        }

        /// <summary>
        /// Tracks whether a menu popup is showing, so lid handling can stand aside while it is
        /// open.
        /// </summary>
        private void _pageContainer_PopupStateChange(string name, bool popup)
        {
            ComplianceDebug.Log.Debug("Menu popped: "+popup.ToString());
            _menu_popped = popup;
        }

        /// <summary>
        /// Removing the tag only resets the prompt; any read already started is not stopped here.
        /// </summary>
        private void St_ST25Departed()
        {
            ComplianceDebug.Log.Debug("ST25 departed");
            Prompt = Language.ResX.AppResources.InsertDevice;
        }

        /// <summary>
        /// With the lid open (state 0), the user is asked to close it; in any later state the
        /// arriving tag starts a read at once.
        /// </summary>
        private void St_ST25Arrived()
        {
            ComplianceDebug.Log.Debug("ST25 arrived");
            if(_lid_state==0)
                Prompt = Language.ResX.AppResources.CloseLid;
            else
            {
                // State 10 marks a read in progress, which also makes the waiting timer stop
                // rescheduling itself.
                _lid_state = 10;
                Prompt = Language.ResX.AppResources.ReadingDevice;
                RequestDeviceDetails();
            }
        }

        /// <summary>
        /// Replaces the shared gas test with a new enforcer, non-factory one and fills its bottle
        /// list from the stored port configuration.
        /// </summary>
        private async Task InitGasTest()
        {
            // Later steps read CurrentGasTest through the global, so this new object is what the
            // calibration handlers and BuildSensorList fill.
            CommonDevice.Globals.CurrentGasTest = new GasTestOperation();
            CommonDevice.Globals.CurrentGasTest.IsFactory = false;
            CommonDevice.Globals.CurrentGasTest.EnforcerBottles.Clear();
            CommonDevice.Globals.CurrentGasTest.EnforcerSensors.Clear();
            CommonDevice.Globals.CurrentGasTest.IsEnforcer = true;
            CommonDevice.Globals.CurrentGasTest.BottleIndex = 0;
            CommonDevice.Globals.CurrentGasTest.Valid = false;

            // One bottle is loaded per port; a port whose bottle ID loads as null is skipped, so
            // bottle positions can be fewer than ports.
            List<EnforcerPorts> ports = await EnforcerPorts.Load();
            foreach (EnforcerPorts ep in ports)
            {
                GasBottle gb = await GasBottle.Load(ep.GasBottleID);
                if (gb!=null)
                {
                    CommonDevice.Globals.CurrentGasTest.EnforcerBottles.Add(gb);
                }
            }
        }

        /// <summary>
        /// Station name for binding, empty until Config is loaded.
        /// </summary>
        public string Station
        {
            get
            {
                if (Config == null) return "";
                return Config.StationName;
            }
        }

        /// <summary>
        /// Bound as the company text, taken from the config's Location field.
        /// </summary>
        public string Company
        {
            get
            {
                if (Config == null) return "";
                return Config.Location;
            }
        }

        /// <summary>
        /// Guard against a second read of the same insertion, since both the tag-arrived event and
        /// the lid handler can start one. Each read starts a fresh gas test, which the read fills
        /// with the calibration data and the zero-cal flag.
        /// </summary>
        async void RequestDeviceDetails()
        {
            if(_requesting_details)
            {
                ComplianceDebug.Log.Debug("Aleady requesting device details");

                return;
            }
            // Set before the await, so a second call arriving during InitGasTest is already turned
            // away.
            _requesting_details = true;
            await InitGasTest();

            ComplianceDebug.Log.Debug("Requesting device details");
            // Only the snapshot is sent at first; its response handler decides which further
            // messages to queue once the device type is known.
            _snapshot0 = new CommonComms.Snapshot0();
            _snapshot0.MessageResponse += Snapshot0_MessageResponse;
            var messages = new List<ICommsMessage>();
            messages.Add(_snapshot0);
            // Sending happens on a background task, so this returns before the device answers.
            SendNFC(messages);
        }

        /// <summary>
        /// Shows the alert popup on the main thread with a remove-device button text and sets the
        /// prompt to match.
        /// </summary>
        void EnforcerAlert(string message)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.Popped += Instance_Popped;

                ComplianceLib.Popups.EnforcerAlert.Show(message, Language.ResX.AppResources.RemoveDevice,true);
                Prompt = Language.ResX.AppResources.RemoveDevice;

            });
        }

        String _Prompt;
        /// <summary>
        /// Text shown to the user; every change is also written to the debug log.
        /// </summary>
        public String Prompt
        {
            get { return _Prompt; }
            set {
                SetProperty(ref _Prompt, value, nameof(Prompt));
                ComplianceDebug.Log.Debug("Prompt " + Prompt);
            }
        }

        private void Instance_Popped(object sender, PopupNavigationEventArgs e)
        {
        }

        /// <summary>
        /// Tallies of messages queued and answered in the current read; each queued follow-up adds
        /// to the first and its handler adds to the second.
        /// </summary>
        int _expected_responses;
        int _count_responses;
        List<ICommsMessage> _received;
        CommonComms.Snapshot0 _snapshot0;
        IDevice _device;
        /// <summary>
        /// Runs when the device answers the snapshot; it identifies the device and queues every
        /// further request as follow-ups of this message.
        /// </summary>
        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got snapshot0 response");
            // Each handler detaches itself after one response, so a reused message object does not
            // deliver to it twice.
            m.MessageResponse -= Snapshot0_MessageResponse;
            // The device model is chosen by matching the reported device type against the
            // factory's known devices.
            _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault((f) => { return f.DeviceType == _snapshot0.DeviceType.Device; });
            // An unknown or unsupported device gets no follow-ups; the coil goes back to tag mode
            // and the user is told to remove it.
            if (_device == null)
            {
                PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
                EnforcerAlert(Language.ResX.AppResources.UnsupportedDeviceType);
                return;
            }
            if(!_device.supportedOnEnforcer)
            {
                ComplianceDebug.Log.Debug("Scanned unsupported device " + _device.Name);
                PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
                string msg = String.Format(Language.ResX.AppResources.EnforcerUnsupportedDevice, _device.Name);
                EnforcerAlert(msg);
                return;
            }
            // A new list per read, starting with the snapshot itself, so replies from an earlier
            // device are not mixed in.
            _received = new List<ICommsMessage>();
            _received.Add(m);
            _device.SerialNumber = _snapshot0.SerialNumber.Setting;
            _device.VersionNumber = _snapshot0.VersionNumbers.FirmwareVersion;

            ComplianceDebug.Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber);

            // Lets the device model run its own setup for a new connection before further messages
            // are queued.
            _device.ConnectActions();

            // Starts at one for the snapshot already received.
            _count_responses = 1;
            _expected_responses = 1;
            DateTime dtRTC = _snapshot0.RTC.DateTime;
            TimeSpan ts = dtRTC.Subtract(DateTime.Now);
            // The device clock is reset only when it is more than 10 seconds off in either
            // direction; for example a clock 12 seconds behind gives -12, whose absolute value
            // exceeds 10.
            if (Math.Abs(ts.TotalSeconds) > 10)
            {
                CommonComms.RTC rtc = new CommonComms.RTC();
                rtc.DateTime = DateTime.Now;
                rtc.Sending = true;
                rtc.MessageResponse += Rtc_MessageResponse;
                m.FollowUpMessages.Add(rtc);
                _expected_responses++;
            }

            // The bump configuration is always requested, whatever the device type.
            CommonComms.BumpConfig bc = new CommonComms.BumpConfig();
            bc.MessageResponse += BumpConfig_MessageResponse;
            m.FollowUpMessages.Add(bc);
            _expected_responses++;

            // Sensor snapshots cover two slots each, so the loop steps by 2; with 5 slots, i takes
            // 0, 2 and 4 and asks for pairs 0, 1 and 2.
            for (int i = 0; i < _device.SensorSlots.Count; i += 2)
            {
                CommonComms.SensorSnapshot ss = new CommonComms.SensorSnapshot();
                ss.SensorPair = (byte)(i / 2);
                ss.MessageResponse += SensorSnapshot_MessageResponse;
                m.FollowUpMessages.Add(ss);
                _expected_responses++;
            }
            // The device's own event log messages are reused, so their earlier follow-ups and
            // handlers are cleared before this view's handler is attached.
            foreach (ICommsMessage s in _device.EventLogMessages)
            {
                s.FollowUpMessages.Clear();
                s.RemoveAllMessageResponseHandlers();
                s.MessageResponse += Evt_message_MessageResponse;
                m.FollowUpMessages.Add(s);
                _expected_responses++;
            }

            // One calibration data request per slot, numbered from 0.
            for (int i = 0; i < _device.SensorSlots.Count; i++)

            {
                CommonComms.CalibrationData caldata = new CommonComms.CalibrationData();
                caldata.Sending = false;
                caldata.SensorNumber = (byte)i;
                // Type 0 is asked for in a factory test and 1 otherwise; InitGasTest sets
                // IsFactory to false, so here it is 1.
                caldata.CalibrationType = (byte)(CommonDevice.Globals.CurrentGasTest.IsFactory ? 0 : 1);
                caldata.MessageResponse += CalibrationData_MessageResponse;
                m.FollowUpMessages.Add(caldata);
                _expected_responses++;
            }

            // Some device models add extra messages to read after the scan; their replies are kept
            // in _received as well.
            if (_device.PostScanMessages != null)
                foreach (ICommsMessage s in _device.PostScanMessages)
                {
                    s.RemoveAllMessageResponseHandlers();
                    s.MessageResponse += Pm_MessageResponse;
                    m.FollowUpMessages.Add(s);
                    _expected_responses++;
                }

        }

        /// <summary>
        /// Counts and keeps a device-specific post-scan reply.
        /// </summary>
        private void Pm_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Pm_MessageResponse;
            _received.Add(m);
            _count_responses++;
        }

        /// <summary>
        /// The clock-set reply is only counted; it is not added to _received.
        /// </summary>
        private void Rtc_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Rtc_MessageResponse;
            _count_responses++;
        }



        /// <summary>
        /// Keeps an event log page and, when the device model says more events remain, chains a
        /// request for the next page after it.
        /// </summary>
        private void Evt_message_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got eventlog response in ViewModel");
            m.MessageResponse -= Evt_message_MessageResponse;
            _received.Add(m);
            _count_responses++;
            if (m is IEventLogMessage)
            {
                var em = m as IEventLogMessage;
                // The next page is a new instance of the same message type with the offset one
                // higher, for example offset 4 gives 5, and it is counted as one more expected
                // reply.
                if(em.MoreEventsNeeded(_device))
                {
                    m.FollowUpMessages.Clear();
                    // Created through reflection, so the message type must have a public
                    // parameterless constructor.
                    ICommsMessage em2 = (ICommsMessage)Activator.CreateInstance(m.GetType());
                    (em2 as IEventLogMessage).Offset = (UInt16)(em.Offset + 1);
                    (em2 as SendableCommsMessage).Sending = true;
                    em2.MessageResponse += Evt_message_MessageResponse;
                    _expected_responses++;
                    m.FollowUpMessages.Add(em2);
                }
            }

        }

        /// <summary>
        /// Keeps the reply and also adds it to the gas test's calibration data, which the gas test
        /// page later uses.
        /// </summary>
        private void CalibrationData_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            _received.Add(m);
            CommonDevice.Globals.CurrentGasTest.CalibrationData.Add(m as CommonComms.CalibrationData);
            m.MessageResponse -= CalibrationData_MessageResponse;
        }

        /// <summary>
        /// Replies of another type are ignored and stay counted as outstanding.
        /// </summary>
        private void SensorSnapshot_MessageResponse(ICommsMessage m)
        {
            if (m is CommonComms.SensorSnapshot)
            {
                m.MessageResponse -= SensorSnapshot_MessageResponse;
                (m as CommonComms.SensorSnapshot).ResolveSensorDefinitions(_device);
                _received.Add(m);
                _count_responses++;
                ComplianceDebug.Log.Debug("Got sensorsnapshot " + ((m as CommonComms.SensorSnapshot).SensorPair).ToString() + " in ViewModel");

                // If either sensor of the pair needs zero gas, the whole gas test is marked for
                // zero calibration; the flag is only ever set here, never cleared, until a new gas
                // test is created.
                if ((m as CommonComms.SensorSnapshot).Sensor0.SensorDefinition.NeedsZeroGas)
                {
                    CommonDevice.Globals.CurrentGasTest.DoZeroCal = true;
                }

                if ((m as CommonComms.SensorSnapshot).Sensor1.SensorDefinition.NeedsZeroGas)
                {
                    CommonDevice.Globals.CurrentGasTest.DoZeroCal = true;
                }

                if(CommonDevice.Globals.CurrentGasTest.DoZeroCal)
                {
                    ComplianceDebug.Log.Debug("Zero cal needed");
                }
            }
        }

        /// <summary>
        /// Counts and keeps the bump configuration reply.
        /// </summary>
        void BumpConfig_MessageResponse(ICommsMessage m)
        {
            _count_responses++;
            _received.Add(m);
            m.MessageResponse -= BumpConfig_MessageResponse;
        }
        /// <summary>
        /// Shows the progress bar at zero and hands the messages to the ST25 service on a
        /// background task.
        /// </summary>
        void SendNFC(List<ICommsMessage> messages)
        {
            ComplianceDebug.Log.Debug("SendNFC");
            TransferProgress = 0;
            ProgressVisible = true;
            Task.Run(() =>
            {
                try
                {
                    // A missing service or tag ends the attempt with only a logged error; no
                    // response event is then raised.
                    IST25Communicator service = DependencyService.Get<NFCComms.IST25Communicator>();
                    if (service == null)
                    {
                        throw (new Exception("No ST25 service"));
                    }
                    if (!service.isPresent)
                    {
                        throw (new Exception("No Tag"));
                    }
                    // Clears handlers left on the service before attaching this view's timeout,
                    // response and progress handlers, so they are not stacked from earlier reads.
                    service.RemoveAllMessageResponseHandlers();
                    service.ScanTimeout += St_ScanTimeout;
                    service.TranscieveMessageResponse += St_TranscieveMessageResponse;
                    service.ProgressUpdate += St_ProgressUpdate;
                    // Follow-ups that handlers add to a message during the exchange are sent as
                    // part of the same transfer.
                    service.Transcieve(messages, true);
                }
                catch (Exception e)
                {
                    ComplianceDebug.Log.Error("Send error " + e.Message);
                }
            });
        }

        /// <summary>
        /// Mirrors the transfer progress into the bound progress value.
        /// </summary>
        private void St_ProgressUpdate(double progress, string message)
        {
            TransferProgress = progress;
        }

        /// <summary>
        /// Set when the alarm view has been loaded, so repeated alarm reports open it only once;
        /// reset in Open.
        /// </summary>
        bool _invoking_alarm;
        /// <summary>
        /// Lid progress: 0 open or idle, 1 just closed, 2 closed with no tag yet, 3 wait timed out,
        /// 10 reading the device.
        /// </summary>
        int _lid_state;
        /// <summary>
        /// True while the ten-second wait timer is still scheduled, so a second closed report does
        /// not start another one.
        /// </summary>
        bool _wait_timer_running;
         
        /// <summary>
        /// False when no ST25 service is registered, otherwise whether the service currently sees a
        /// tag.
        /// </summary>
        bool isTagPresent
        {
            get 
            {
                IST25Communicator service = DependencyService.Get<NFCComms.IST25Communicator>();
                if (service == null)
                {
                    ComplianceDebug.Log.Debug("No ST25 communicator!!!");
                    return false;
                }
                return service.isPresent; 
            }
        }

        /// <summary>
        /// Runs once the whole exchange ends; the work is moved to the main thread because it
        /// changes bound properties and loads pages.
        /// </summary>
        private void St_TranscieveMessageResponse(object resp, string error)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                IST25Communicator service = DependencyService.Get<NFCComms.IST25Communicator>();
                // Response and progress handlers are detached here, so SendNFC attaches them fresh
                // on the next read.
                service.TranscieveMessageResponse -= St_TranscieveMessageResponse;
                service.ProgressUpdate -= St_ProgressUpdate;
                // The coil is returned to tag mode whether the read succeeded or failed.
                PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
                if (String.IsNullOrEmpty(error))
                {
                    // An unknown or unsupported device was already reported by the snapshot
                    // handler, so nothing more is done.
                    if (_device == null || !_device.supportedOnEnforcer)
                    {
                        ComplianceDebug.Log.Debug("NFC Scan done - device not supported on enforcer");
                        return;
                    }
                    ComplianceDebug.Log.Debug("NFC Scan done for device "+_device.Name);
                    // we have device, if supported initiate calibration
                    _device.Messages = _received;
                    _device.isRealDevice = true;
                    await CommonDevice.Globals.SetCurrentDevice(_device);
                    _device.ProcessEvents();
                    _device.ClearChanges();
                    await BuildSensorList();
                    ProgressVisible = false;

                    // The test can go ahead only when every fitted sensor found a bottle;
                    // otherwise the gas test is marked invalid and the user is told the gas does
                    // not match.
                    if(!IsSensorSelected)
                    {
                        CommonDevice.Globals.CurrentGasTest.Valid = false;
                        EnforcerAlert(Language.ResX.AppResources.GasNotMatching);
                    }
                    else
                    {
                        service.LockAbort = true;    // Prevent spurious NFC Abort if lid is closed during critical operation
                        CommonDevice.Globals.CurrentGasTest.Valid = true;

                        // Pumped devices get the fresh air valve opened before the gas test page
                        // takes over.
                        if(_device.hasPump)
                            PingEnforcer.Instance.SwitchValve(PingEnforcer.VALVES.FreshAir,true);
                        // The gas test page receives the device read here as its page data.
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.GasTest>(), _device, false);
                    }
                }
                else
                {
                    // A failed message opens the NFC failure popup with the message that failed;
                    // any other error text is shown as it is in an alert.
                    if("MessageFail".Equals(error))
                    {
                        ProgressVisible = false;
                        ComplianceLib.Popups.NFCFailPopup.Show(resp as ICommsMessage);
                    }
                    else
                    {
                        ProgressVisible = false;
                        EnforcerAlert(error);
                    }
                }
            });
        }
        /// <summary>
        /// A scan that fails to start puts the coil back in tag mode and alerts the user.
        /// </summary>
        private void St_ScanTimeout()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                ComplianceDebug.Log.Debug("Scan timeout ");
                PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
                EnforcerAlert(Language.ResX.AppResources.DeviceCommunicationFailedToStart);
            });
        }

        /// <summary>
        /// Any nonzero alarm state opens the alarm view once; the guard is checked on the main
        /// thread, where it is also set.
        /// </summary>
        public void EnforcerStatusUpdate(EnforcerSystemStatus s)
        {
            if (s.AlarmState != 0)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                 {
                     if(!_invoking_alarm)
                     {
                         _invoking_alarm = true;
                         ComplianceDebug.Log.Debug("Invoking alarm window");
                         _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.AlarmView>());
                     }
                 });

            }
        }

        /// <summary>
        /// Handles lid reports: closing the lid moves through the lid states toward a read, and any
        /// other report resets the station.
        /// </summary>
        public void EnforcerSensorUpdate(EnforcerSensorStatus s)
        {

            // Lid-closed handling needs the page open and no menu popup; if either fails, the else
            // branch runs even with the lid closed.
            if(s.State.Lid && _isOpen && !_menu_popped)
            {
                switch(_lid_state)
                {
                    // First closed report: switch to the device coil, then read at once if a tag
                    // is seen, or wait for one.
                    case 0:
                        _lid_state = 1;
                        ComplianceDebug.Log.Debug("Lid closed - switch to device coil");
                        PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Device);
                        // State 1 lasts only until this check, so the switch has no case for it.
                        if(isTagPresent)
                        {
                            Prompt = Language.ResX.AppResources.ReadingDevice;
                            _lid_state = 10;
                            RequestDeviceDetails();
                        }
                        else
                        {
                            // Later closed reports in state 2 keep checking for a tag.
                            _lid_state = 2;
                            ComplianceDebug.Log.Debug("Lid closed - no tag present");
                            // A timer already running from an earlier close is left to continue.
                            if(_wait_timer_running)
                            {
                                break;
                            }
                            Prompt = Language.ResX.AppResources.WaitingForDevice;
                            _wait_timer_running = true;
                            // Counter captured by the timer below, so each started timer has its
                            // own ten-second budget.
                            int _wait_timer = 10;
                            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                            {
                                // The timer ticks once a second; on the tenth tick, if no tag
                                // appeared and no read started, the wait gives up in state 3 and
                                // returns to the tag coil.
                                if (--_wait_timer == 0 && !isTagPresent && !_requesting_details)
                                {
                                    _lid_state = 3;
                                    PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
                                    Prompt = Language.ResX.AppResources.InsertDevice;
                                }
                                // The timer repeats only while still in state 2 with no read, no
                                // tag and time left; a read starting (state 10) or the count
                                // reaching 0 stops it.
                                bool run_again = _lid_state == 2 && !_requesting_details && !isTagPresent && _wait_timer > 0;
                                _wait_timer_running = run_again;
                                return run_again;
                            });
                        }
                        break;
                    // A tag seen on a later closed report starts the read that the first report
                    // could not.
                    case 2:
                        if(_isOpen && isTagPresent && !_menu_popped)
                        {
                            Prompt = Language.ResX.AppResources.ReadingDevice;
                            _lid_state = 10;
                            RequestDeviceDetails();
                        }
                        break;
                    // After the wait timed out, the prompt stays on insert device until the lid is
                    // opened again.
                    case 3:
                        Prompt = Language.ResX.AppResources.InsertDevice;
                        break;
       
                }

            }
            else
            {
                // Any other report ends the guard, so the next insertion can start a new read.
                _requesting_details = false;

                // With a menu showing, coils and hardware are left untouched and only the state
                // below is reset.
                if(!_menu_popped)
                {
                    PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
                    // Pump, valves, bottle LEDs and the NFC scan are shut down only when the lid
                    // had moved past the open state, and the state then returns to 0.
                    if(_lid_state>0)
                    {
                        ComplianceDebug.Log.Debug("Lid open - switch off pump and valves");
 
                        PingEnforcer.Instance.PumpSpeed(0);
                        PingEnforcer.Instance.CloseAllValves();
                        LEDController.Instance.SetAllBottleLED(LEDController.LEDColours.Off,LEDController.LEDStates.Normal);
                         _lid_state = 0;
                        ComplianceDebug.Log.Debug("Lid open - terminate ST25 scanner");
                        IST25Communicator service = DependencyService.Get<NFCComms.IST25Communicator>();
                        
                        // The abort lock set for the gas test is cleared first, so the scan and
                        // transfer can actually be aborted.
                        service.LockAbort = false;
                        service.StopScan();
                        service.Abort();

                    }

                }
                else
                {
                    ComplianceDebug.Log.Debug("Menu prevents action");
                }
                // A gas test from the previous insertion is no longer valid once this branch runs.
                if(CommonDevice.Globals.CurrentGasTest!=null)
                    CommonDevice.Globals.CurrentGasTest.Valid = false;
                    
                Prompt = Language.ResX.AppResources.InsertDevice;


            }
        }
    


        /// <summary>
        /// True when every fitted sensor on the read device matched a bottle on the station.
        /// </summary>
        public bool IsSensorSelected
        {
            get { return _IsSensorSelected; }
            set
            {
                SetProperty(ref _IsSensorSelected, value, nameof(IsSensorSelected));
            }
        }

        public bool ProgressVisible
        {
            get { return _ProgressVisible; }
            set
            {
                SetProperty(ref _ProgressVisible, value, nameof(ProgressVisible));
            }
        }


        public double TransferProgress
        {
            get { return _TransferProgress; }
            set
            {
                SetProperty(ref _TransferProgress, value, nameof(TransferProgress));
            }
        }


        bool _IsSensorSelected;
        bool _ProgressVisible;
        double _TransferProgress;

        /// <summary>
        /// Fills the gas test's selectable sensor list from the current device and sets
        /// IsSensorSelected when every fitted sensor can be calibrated on a station bottle.
        /// </summary>
        async Task BuildSensorList()
        {
            
            // The gas test and its bottles were made fresh when the read started.
            CommonDevice.Globals.CurrentGasTest.EnforcerSensors.Clear();

            // slot counts every slot, count the sensors that matched a bottle, eligible_count the
            // slots with a fitted sensor.
            int slot = 0;
            int count = 0;
            int eligible_count = 0;

            IsSensorSelected = false;
            foreach (ISensorSlot slot_test in CommonDevice.Globals.CurrentDevice.SensorSlots)
            {
                SensorConfig sensor_slot = SensorHelper.GetSlotCurrentSensor(CommonDevice.Globals.CurrentDevice, slot);
                // Slots with sensor type 0 or below count as empty and are neither listed nor
                // required.
                if (sensor_slot.SensorType > 0)
                {
                    eligible_count++;
                    // A fitted sensor whose type has no known definition is still counted as
                    // eligible but never matched, so IsSensorSelected ends up false.
                    SensorDefinition sensor = SensorDefinitions.Sensors.FirstOrDefault((f) => { return f.ID == sensor_slot.SensorType; });
                    // For gas sensors the label adds the configured gas name in brackets.
                    if (sensor != null)
                    {
                        var bottle_index = -1;
                        string label = sensor.Label;
                        if (sensor is IGasSensorDefinition)
                        {
                            label += " (" + sensor_slot.GasName + ")";
                        }
                        bool selected = false;

                        // Returns the index of a bottle that can calibrate this sensor, or a
                        // negative value when none can; the sensor is preselected only when one is
                        // found.
                        bottle_index = CommonDevice.Globals.CurrentGasTest.CanCalibrateSensorOnEnforcer(sensor_slot, sensor);
                        if (bottle_index>=0)
                        {
                            selected = true;
                            count++;
                        }

                        // The shown number is one-based while SensorSlot stays zero-based; for
                        // example slot 0 is shown as 1.
                        SelectableSensor s = new SelectableSensor()
                        {
                            SensorSlot = slot,
                            Number = (slot + 1).ToString(),
                            Label = label,
                            Selected = selected,
                            EnforcerBottleIndex = bottle_index,

                        };
                        CommonDevice.Globals.CurrentGasTest.EnforcerSensors.Add(s);

                    }
                }
                slot++;
            }
            // For example 4 slots with 3 fitted sensors, 2 of them matched, gives 2 against 3 and
            // so false; with no fitted sensors, 0 equals 0 and the result is true.
            IsSensorSelected = (count == eligible_count);
        }

    }
}
