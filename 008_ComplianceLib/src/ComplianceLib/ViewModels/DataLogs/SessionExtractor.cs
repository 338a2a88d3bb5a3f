/*
 * Lists a data logger's recorded sessions, downloads the ticked ones and deletes logs, either over
 * a live Bluetooth link or through NFC taps. With a link, Open starts a session listing at once,
 * and StartDownload walks the ticked sessions one at a time, each finished stream starting the
 * next. Without a link, SessionAction records which job the next NFC tap performs.
 * PrepareNFCMessages builds the request messages, the response handlers check device type and
 * serial number against the snapshot from the summary tap, and NFCClosed reports the outcome. The
 * current listing or download subscription is kept in _extractor, and StopExtract or StopDownload
 * disposes it.
 */
using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using Compliance.Popups;
using Compliance.ViewModels;
using CommonComms;
using CommonDevice;
using ComplianceDebug;
using ComplianceInterfaces;
using ComplianceLib.Popups;
using ComplianceLib.Views.DataLogs;
using DeviceFactory;
using Language.ResX;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Timers;
using UIBits.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.DataLogs
{
    public class SessionExtractor : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Sessions that were ticked when Download or Delete was pressed, in list order;
        /// _downloadSession indexes the one now downloading over Bluetooth.
        /// </summary>
        List<ILogSession> _sessionsToDownload;
        int _downloadSession;
        /// <summary>
        /// Reading counters behind the progress bar: the total is the sum of NumberSavedReadings
        /// over the ticked sessions, completed sums finished sessions, and so_far adds the running
        /// session's count to completed.
        /// </summary>
        int _total_readings;
        int _readings_so_far;
        int _readings_completed;
        /// <summary>
        /// Job for the next NFC tap, set just before TapForNFC runs and read by PrepareNFCMessages,
        /// the response handlers and NFCClosed.
        /// </summary>
        SessionAction NFCAction;

        public ObservableCollection<ILogSession> Summaries { get; set; }
        public Command Download { get; set; }
        public Command Delete { get; set; }

        public SessionExtractor()
        {
            Title = AppResources.ExtractDatalog;

            Summaries = new ObservableCollection<ILogSession>();

            Exit = new Command(() => { LoadHomeView(true); });
            Back = new Command(() => { _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.DataLogs.ChoseLog>()); });
            // Enabled only while some session is ticked and no download runs, which guarantees
            // StartDownload has an element at index 0; any listing still running is stopped first.
            Download = new Command(() => { StopExtract(); StartDownload(); }, () => { return IsSomeSelected && ! IsDownloading; });
            // Per-session delete needs a tick, and delete-all needs nothing ticked. For example, a
            // device that can do both with nothing ticked fails the first test and is enabled
            // through the second while idle. No device or no extractor gives false.
            Delete = new Command(() => { StopExtract(); StartDelete(); }, () => { 
                if (_device != null && _device.LogExtractor != null)
                {
                    if(_device.LogExtractor.CanDeleteSessions && IsSomeSelected)
                    {
                        return IsSomeSelected  && ! IsDownloading;
                    }
                    if (_device.LogExtractor.CanDeleteAll )
                    {
                        return ! IsDownloading;
                    }
                }
                return false;
            });
        }

        private bool _IsDownloading;
        public bool IsDownloading
        {
            get { return _IsDownloading; }
            set
            {
                // Both commands are re-evaluated on each change, so neither can start while a
                // download runs.
                SetProperty(ref _IsDownloading, value);
                Download.ChangeCanExecute();
                Delete.ChangeCanExecute();
            }
        }

        /// <summary>
        /// Gathers the ticked sessions and their reading total, then starts either the first
        /// Bluetooth download or, with no link but a known device, an NFC tap that downloads them
        /// all at once.
        /// </summary>
        void StartDownload()
        {
            _total_readings = 0;
            _readings_so_far = 0;
            _readings_completed = 0;

            _sessionsToDownload = new List<ILogSession>();
            foreach (var session in Summaries)
            {
                if (session.Selected)
                {
                    _sessionsToDownload.Add(session);
                    _total_readings += session.NumberSavedReadings;
                }
            }
            _downloadSession = 0;
            // The busy flags are set in both branches and are cleared by StopDownload(true), which
            // runs when the last session ends or when NFCClosed runs.
            if (IsConnected)
            {
                IsBusy = true;
                IsDownloading = true;
                Progress = 0;
                ShowProgressBar = true;

                // Only the first session starts here; the completion handler in the session
                // overload starts each following one.
                StartDownload(_sessionsToDownload[0]);

            }
            else if (_device != null)
            {
                IsBusy = true;
                IsDownloading = true;
                Progress = 0;
                ShowProgressBar = true;
                NFCAction = SessionAction.ExtractSession;
                TapForNFC.Execute(null);
            }

        }

        /// <summary>
        /// Nothing happens unless a device with a log extractor is known.
        /// </summary>
        void StartDelete()
        {
            if (_device == null)
            {
                return;
            }
            if (_device.LogExtractor == null)
            {
                return;
            }
            if (IsSomeSelected && _device.LogExtractor.CanDeleteSessions)
            {
                _sessionsToDownload = new List<ILogSession>();
                foreach (var session in Summaries)
                {
                    if (session.Selected)
                    {
                        _sessionsToDownload.Add(session);
                    }
                }
                Compliance.Popups.UserAlerts.AlertUserWait("Delete session not defined for "+_device?.Name);
            }
            if ( _device.LogExtractor.CanDeleteAll ) // any device can do it
            {
                // The first callback is left empty so that only the confirming answer deletes: at
                // once over Bluetooth, otherwise on the next NFC tap.
                AlertPopup.ShowAlertYesNo(AppResources.DeleteAll, AppResources.ConfirmDeleteAll, 0, () =>
                 {
                 },
                 () =>
                 {
                     if (IsConnected)
                     {
                         // The list is cleared only once the device has confirmed the delete.
                         _device.LogExtractor.DeleteAllLogs(_device, new ConfirmingCommunicator(m => MainThread.BeginInvokeOnMainThread(() => Summaries.Clear())));
                         return;
                     }
                     // Without a link the confirmation only arms the NFC job; the delete runs in
                     // Serial_number_MessageResponse once the tapped device's type and serial
                     // number match.
                     NFCAction = SessionAction.DeleteAll;
                     TapForNFC.Execute(null);
                 });
            }

        }

        /// <summary>
        /// The BLE link, handing each message on; confirmed runs on each one's reply, so a failed or
        /// refused message does not run it.
        /// </summary>
        class ConfirmingCommunicator : IDeviceCommunicator
        {
            /// <summary>
            /// Handler attached to every message this wrapper queues.
            /// </summary>
            HandleMessageResponse _confirmed;

            public ConfirmingCommunicator(HandleMessageResponse confirmed)
            {
                _confirmed = confirmed;
            }

            public void QueueMessage(ICommsMessage m)
            {
                // Attached before the message is queued, so the handler is in place before any
                // reply can arrive.
                m.MessageResponse += _confirmed;
                BLEComms.Communicator.Instance.QueueMessage(m);
            }

            public event HandleIncomingMessage IncomingMessage
            {
                // Both events pass straight through to the shared Bluetooth communicator, so
                // subscribers attach there directly.
                add { BLEComms.Communicator.Instance.IncomingMessage += value; }
                remove { BLEComms.Communicator.Instance.IncomingMessage -= value; }
            }

            public event HandleIncomingMessage MessageTimeout
            {
                add { BLEComms.Communicator.Instance.MessageTimeout += value; }
                remove { BLEComms.Communicator.Instance.MessageTimeout -= value; }
            }
        }

        /// <summary>
        /// Releases the current subscription; with final true the busy flags are cleared on the
        /// main thread, which re-enables both commands through IsDownloading. With final false only
        /// the subscription is released.
        /// </summary>
        void StopDownload(bool final)
        {
            if (_extractor != null)
            {
                _device.LogExtractor.Stop();
                _extractor.Dispose();
                _extractor = null;
            }
            if (final)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                   {
                       IsBusy = false;
                       IsDownloading = false;
                       ShowProgressBar = false;
                   });
            }
        }

        private bool _ShowProgressBar;
        public bool ShowProgressBar
        {
            get { return _ShowProgressBar; }
            set { SetProperty(ref _ShowProgressBar, value); }
        }
        private double _Progress;
        public double Progress
        {
            get { return _Progress; }
            set { SetProperty(ref _Progress, value); }
        }

        /// <summary>
        /// Downloads one ticked session over Bluetooth; when it completes the next ticked one
        /// starts, on the main thread, after the finished stream has let go of the extractor.
        /// </summary>
        void StartDownload(ILogSession session)
        {
            // Each subscription covers one session; progress is measured across the whole ticked
            // batch, not per session.
            _extractor = _device.LogExtractor.ExtractLogSession(_device, BLEComms.Communicator.Instance, UpgradeMethods.BLE, session).Subscribe(
                new Observer<ILogProgress>
                    (
                       progress => // OnNext
                       {
                           if (progress.Finished)
                           {
                               // A finished stream marks the session downloaded unless it failed,
                               // and adds its readings to the completed total so the next
                               // session's progress starts from there.
                               session.Downloaded = !progress.Failed;
                               _readings_completed += progress.LogData.ReadingsSoFar;
                           }
                           else
                           {
                               // Sessions of 100 and 300 readings give a total of 400; with the
                               // first finished and the second at 50, so_far is 150 and Progress
                               // is 0.375.
                               _readings_so_far = _readings_completed + progress.LogData.ReadingsSoFar;
                               MainThread.BeginInvokeOnMainThread(() =>
                               {
                                   Progress = _readings_so_far / (double)_total_readings;
                               });
                           }
                       },
                        (ex) => // OnError
                        {
                            // An error is only logged; the next session is started only from
                            // OnCompleted.
                            Log.Error("Session Download Exception", ex);
                        },
                        () => // OnCompleted
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                // Runs on the main thread, so the index and the next subscription
                                // are handled there; after the last session StopDownload(true)
                                // clears the busy state.
                                _downloadSession++;
                                if (_downloadSession < _sessionsToDownload.Count)
                                {
                                    StartDownload(_sessionsToDownload[_downloadSession]);
                                }
                                else
                                {
                                    StopDownload(true);
                                }
                            });
                        }
                  ));
        }

        /// <summary>
        /// True as soon as one session is ticked, false for an empty list; it is computed on each
        /// read, so LogSession_SelectionChanged raises its change notice by hand.
        /// </summary>
        public bool IsSomeSelected
        {
            get
            {
                foreach (var session in Summaries)
                {
                    if (session.Selected)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Runs on the main thread, refreshes the connected-device properties, and on a lost link
        /// stops any running listing. It is subscribed only when Open found a link.
        /// </summary>
        private void Helper_ConnectionStatusChanged(bool connected)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsConnected = connected;
                OnPropertyChanged("ConnectedSerialNumber");
                OnPropertyChanged("ConnectedDeviceName");
                OnPropertyChanged("ConnectedName");
                OnPropertyChanged("ConnectedVersion");
                if (!IsConnected)
                {
                    StopExtract();
                }
            });
        }

        /// <summary>
        /// The connection handler is removed before the work stops, so a late connection event does
        /// not run against a closed page.
        /// </summary>
        public override void Close()
        {
            BLEComms.Helper.ConnectionStatusChanged -= Helper_ConnectionStatusChanged;
            StopExtract();
            base.Close();
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            IgnoreLid = true;
            base.Open(pageContainer, page_data);

            Summaries.Clear();
            DeleteButtonLabel = AppResources.DeleteAll;

            IsConnected = BLEComms.Helper.IsConnected;
            if (IsConnected)
            {
                // page_data may not be a device; StartExtract then looks the device up by the
                // connected device's type.
                _device = page_data as IDevice;
                BLEComms.Helper.ConnectionStatusChanged += Helper_ConnectionStatusChanged;
                // An empty property name tells bindings that every property changed, which
                // refreshes the connected-device fields at once.
                OnPropertyChanged(string.Empty);
                StartExtract();
            }
            else // request manual connection
            {
                // One second later, and only once since the callback returns false, the page asks
                // for an NFC tap that reads the summary.
                Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1), () =>  // schedules after
                 {
                     NFCAction = SessionAction.ExtractSummary;
                     TapForNFC.Execute(null);
                     return false;
                 });
            }
        }

        /// <summary>
        /// Lists the connected device's sessions over Bluetooth. Without device page data the
        /// connected device's type picks the handler.
        /// </summary>
        void StartExtract()
        {
            // With no device from page data, the first factory device whose type matches the
            // connected Bluetooth device handles the log.
            if (_device == null)
            {
                _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == ConnectedDevice.DeviceType);
            }
            // A listing over Bluetooth needs a known device, a log extractor and Bluetooth
            // support; otherwise the user is told and nothing starts.
            if (_device == null || _device.LogExtractor == null || !_device.LogExtractor.AvailableViaBLE)
            {
                Compliance.Popups.UserAlerts.AlertUserWait(string.Format(AppResources.DeviceDoesNotHaveLog, ConnectedDeviceName));
                return;
            }
            IsBusy = true;
            Summaries.Clear();
            _extractor = _device.LogExtractor.ExtractSessions(BLEComms.Communicator.Instance, UpgradeMethods.BLE).Subscribe(
                new Observer<ISessionProgress>
                    (
                       session => // OnNext
                       {
                           Log.Debug("Session Extract " + session.LogSession.SummaryLines[0]);
                           MainThread.BeginInvokeOnMainThread(() =>
                            {
                                // Each session is added on the main thread and watched for tick
                                // changes, which update the commands and the Delete label.
                                Summaries.Add(session.LogSession);
                                session.LogSession.SelectionChanged += LogSession_SelectionChanged;
                            });
                       },
                        (ex) => // OnError
                        {
                            Log.Error("Session Extract Exception", ex);
                        },
                        () => // OnCompleted
                        {
                            Log.Debug("Session Extract Finished");
                            // Completion clears IsBusy through StopExtract.
                            StopExtract();
                        }
                  ));
        }




        /// <summary>
        /// Label rule: with a tick, a device that deletes single sessions shows DeleteSelected and
        /// otherwise DeleteAll if it supports that. With no tick the label shows DeleteAll if
        /// supported; in any other case it stays unchanged.
        /// </summary>
        private void LogSession_SelectionChanged(ILogSession s)
        {
            OnPropertyChanged("IsSomeSelected");
            if (IsSomeSelected)
            {
                if (_device != null && _device.LogExtractor != null)
                {
                    if (_device.LogExtractor.CanDeleteSessions)
                    {
                        DeleteButtonLabel = AppResources.DeleteSelected;
                    }
                    else if (_device.LogExtractor.CanDeleteAll)
                    {
                        DeleteButtonLabel = AppResources.DeleteAll;
                    }
                }
            }
            else
            {
                if (_device != null && _device.LogExtractor != null && _device.LogExtractor.CanDeleteAll)
                {
                    DeleteButtonLabel = AppResources.DeleteAll;
                }
            }
            Download.ChangeCanExecute();
            Delete.ChangeCanExecute();
        }


        /// <summary>
        /// Releases any listing or download subscription and clears IsBusy on the main thread even
        /// when none was active; IsDownloading is not touched here.
        /// </summary>
        void StopExtract()
        {
            if (_extractor != null)
            {
                _device.LogExtractor.Stop();
                _extractor.Dispose();
                _extractor = null;
            }
            MainThread.BeginInvokeOnMainThread(() =>
              {
                  IsBusy = false;
              });
        }



        public BLEDevice ConnectedDevice
        {
            get { return BLEComms.Helper.ConnectedDevice; }
        }
        public string ConnectedDeviceName
        {
            get
            {
                // An empty string when nothing is connected, so bindings and messages need no null
                // check.
                if (ConnectedDevice == null)
                {
                    return "";
                }
                return ConnectedDevice.DeviceName;
            }
        }
        public string ConnectedName
        {
            get
            {
                if (ConnectedDevice == null)
                {
                    return "";
                }
                return ConnectedDevice.Name;
            }
        }
        public string ConnectedSerialNumber
        {
            get
            {
                if (ConnectedDevice == null)
                {
                    return "";
                }
                return ConnectedDevice.SerialNumber;
            }
        }
        private bool _IsConnected;
        public bool IsConnected
        {
            get { return _IsConnected; }
            set { SetProperty(ref _IsConnected, value); }
        }
        enum SessionAction
        {
            ExtractSummary,
            ExtractSession,
            /// <summary>
            /// PrepareNFCMessages has no case for DeleteSession, so a tap with it sends only the
            /// base messages.
            /// </summary>
            DeleteSession,
            DeleteAll
        }
        /// <summary>
        /// Per-tap NFC state: _received and both counters are reset in PrepareNFCMessages.
        /// Snapshot0 is replaced only on a summary tap, and later taps compare against it.
        /// </summary>
        List<ICommsMessage> _received;
        int _count_responses;
        int _expected_responses;
        Snapshot0 Snapshot0;
        bool wrong_device;

        public override List<ICommsMessage> PrepareNFCMessages()
        {
            _received = new List<ICommsMessage>();

            List<ICommsMessage> ret = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;

            // The expected count starts at one; a matching device type later raises it to two when
            // the serial-number follow-up is added.
            switch (NFCAction)
            {
                case SessionAction.ExtractSummary:
                    {
                        wrong_device = false;
                        Snapshot0 = new Snapshot0();
                        Snapshot0.MessageResponse += Snapshot0_MessageResponse;
                        ret.Add(Snapshot0);
                        _expected_responses++;
                    }
                    break;
                case SessionAction.ExtractSession:
                case SessionAction.DeleteAll:
                    {
                        wrong_device = false;
                        CommonComms.DeviceType device = new CommonComms.DeviceType();
                        device.MessageResponse += Device_id_MessageResponse;
                        ret.Add(device);
                        _expected_responses++;
                    }
                    break;
            }
            return ret;
        }

        private void Device_id_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got device type in ViewModel " + (m as CommonComms.DeviceType).Device.ToString());
            _received.Add(m);
            m.MessageResponse -= Device_id_MessageResponse;
            _count_responses++;

            // The type must match the device found earlier. For ExtractSession this makes two
            // expected replies, and NFCClosed acts only if both arrive.
            if ((m as CommonComms.DeviceType).Device == _device.DeviceType)
            {
                SerialNumber serialNumber = new SerialNumber();
                serialNumber.Sending = false; // to just receive the snapshot message
                serialNumber.MessageResponse += Serial_number_MessageResponse;
                _expected_responses++;
                m.FollowUpMessages.Add(serialNumber);
            }
            else
            {
                // could exit here
                wrong_device = true;
            }
        }

        private void Serial_number_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got serial number in ViewModel " + (m as SerialNumber).Setting);
            _received.Add(m);
            m.MessageResponse -= Serial_number_MessageResponse;
            _count_responses++;
            // The serial number must equal the one from the summary tap, so downloads and deletes
            // act only on the unit whose sessions were listed.
            if ((m as SerialNumber).Setting.Equals(Snapshot0.SerialNumber.Setting))
            {
                if (!_device.LogExtractor.AvailableViaDock)
                {
                    // A log that is not read over NFC is left alone; NFCClosed tells the user.
                }
                else if(NFCAction == SessionAction.ExtractSession)
                {
                    // The serial-number reply is handed to the dock download together with every
                    // ticked session.
                    _downloadSession = 0;
                    ComplianceDebug.Log.Debug("Start Download " + _downloadSession.ToString());
                    StartDownloadNFC(m);
                }
                else
                {
                    // The delete-all path goes through the same reply; NFCClosed clears the list
                    // afterward if every reply arrived.
                    _device.LogExtractor.DeleteAllLogs(_device, m);
                }
            }
            else
            {
                // could exit here
                wrong_device = true;
            }
        }

        /// <summary>
        /// Device whose logs are shown, taken from page data, from the connected device's type, or
        /// from the snapshot's type.
        /// </summary>
        IDevice _device;
        private IDisposable _extractor;

        private void Snapshot0_MessageResponse(ICommsMessage m)
        {
            ComplianceDebug.Log.Debug("Got snapshot0 in ViewModel");
            m.MessageResponse -= Snapshot0_MessageResponse;
            _received.Add(m);

            _count_responses++;

            // The snapshot's device type picks the handler; an unknown type leaves _device null,
            // which NFCClosed reports as unsupported.
            _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == Snapshot0.DeviceType.Device);
            if (_device != null)
            {
                // Serial number and firmware version are copied onto the device entry before
                // NFCClosed makes it the current device.
                _device.SerialNumber = Snapshot0.SerialNumber.Setting;
                _device.VersionNumber = Snapshot0.VersionNumbers.FirmwareVersion;
                Log.Debug("Got " + _device.Name + " serial " + _device.SerialNumber + " version " + _device.VersionNumber.ToString());
                if (_device.LogExtractor != null && _device.LogExtractor.AvailableViaDock)
                {
                    // Only the summary job starts work here; the other jobs wait for the type and
                    // serial checks.
                    switch (NFCAction)
                    {
                        case SessionAction.ExtractSummary:
                            StartExtractNFC();
                            break;
                        case SessionAction.ExtractSession:
                            break;
                        case SessionAction.DeleteSession:
                            break;
                    }
                }
            }


        }

        void StartExtractNFC()
        {
            IsBusy = true;
            Summaries.Clear();
            // Sessions are read from the snapshot rather than a live link; either a Finished item
            // or completion ends the listing.
            _extractor = _device.LogExtractor.ExtractSessions(Snapshot0, UpgradeMethods.Dock).Subscribe(
                new Observer<ISessionProgress>
                    (
                       session => // OnNext
                       {
                           if (session.Finished)
                           {
                               Log.Debug("Session Extract Finished");
                               StopExtract();
                           }
                           else
                           {
                               Log.Debug("Session Extract " + session.LogSession.SummaryLines[0]);
                               MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    Summaries.Add(session.LogSession);
                                    session.LogSession.SelectionChanged += LogSession_SelectionChanged;
                                });
                           }
                       },
                        (ex) => // OnError
                        {
                            Log.Error("Session Extract Exception", ex);
                        },
                        () => // OnCompleted
                        {
                            Log.Debug("Session Extract Finished");
                            StopExtract();
                        }
                  ));
        }
        void StartDownloadNFC(ICommsMessage m)
        {
            // All ticked sessions go in one call, and each Finished item reports one session
            // through its LogData.
            _extractor = _device.LogExtractor.ExtractLogSession(_device, m, ComplianceInterfaces.UpgradeMethods.Dock, _sessionsToDownload, Snapshot0).Subscribe(
                new Observer<ILogProgress>
                    (
                       session => // OnNext
                       {
                           if (session.Finished)
                           {
                               Log.Debug("Session Download Finished");
                               if (session.Failed)
                               {
                                   Log.Debug("Session Download "+ session.LogData.Session.Session.ToString() +" failed");
                                   session.LogData.Session.Downloaded = false;
                               }
                               else
                               {
                                   session.LogData.Session.Downloaded = true;
                               }
                               // Same reading bookkeeping as the Bluetooth download, so the
                               // progress bar spans the whole batch.
                               _readings_completed += session.LogData.ReadingsSoFar;
                           }
                           else
                           {
                               _readings_so_far = _readings_completed + session.LogData.ReadingsSoFar;
                               MainThread.BeginInvokeOnMainThread(() =>
                               {
                                   Progress = _readings_so_far / (double)_total_readings;
                               });
                           }
                       },
                        (ex) => // OnError
                        {
                            Log.Error("Session Download Exception", ex);
                        },
                        () => // OnCompleted
                        {
                            Log.Debug("Session Download Completed");
                            // The end of the batch clears the busy state; sessions that failed are
                            // listed by NFCClosed.
                            StopDownload(true);
                        }
                  ));
        }

        /// <summary>
        /// Stops any work, then shows at most one outcome before handing on to the base class.
        /// </summary>
        public override async void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            StopExtract();
            StopDownload(true);
            // Checked in order: wrong device first, then a transport failure, then whether every
            // expected reply arrived.
            if(wrong_device)
            {
                Compliance.Popups.UserAlerts.AlertUserWait(AppResources.WrongDataDevice);
            }
            else if (failMessage != null)
            {
                NFCFailPopup.Show(failMessage);
            }
            else if (_count_responses >= _expected_responses)
            {
                // Reached only when all replies arrived. If the tag is lifted after the type reply
                // in ExtractSession, only 1 of 2 replies arrives, and the message at the end is
                // shown instead.
                if (_device == null)
                {
                    Compliance.Popups.UserAlerts.AlertUserWait(AppResources.UnsupportedDeviceType);
                }
                else if (_device.LogExtractor == null)
                {
                    Compliance.Popups.UserAlerts.AlertUserWait(string.Format(AppResources.DeviceDoesNotHaveLog, _device.Name));
                }
                else if (_device.LogExtractor != null && ! _device.LogExtractor.AvailableViaDock)
                {
                    Compliance.Popups.UserAlerts.AlertUserWait(string.Format(AppResources.DataExtractNotOverNFC, _device.Name));
                }
                else
                {
                    // The replies are stored and the device becomes current only after a complete
                    // tap with a usable log extractor.
                    _device.Messages = _received;
                    _device.isRealDevice = true;
                    await CommonDevice.Globals.SetCurrentDevice(_device);
                    _device.HealthProvider.Device = _device;
                    _device.ClearChanges();
                    if (NFCAction == SessionAction.DeleteAll)
                    {
                        Summaries.Clear();
                    }
                    if(NFCAction == SessionAction.ExtractSession)
                    {
                        // Sessions whose readings or events were not downloaded are named; for
                        // example, sessions 3 and 5 failing give "3,5" under the sessions heading.
                        var failed = new List<ILogSession>();
                        failed = _sessionsToDownload.Where(f => f.Downloaded == false).ToList();
                        var failed2 = new List<ILogSession>();
                        failed2 = _sessionsToDownload.Where(f => f.EventsDownloaded == false).ToList();
                        if (failed.Count > 0 || failed2.Count > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            if (failed.Count > 0)
                            {
                                var sess = failed.Select(f => f.Session.ToString());
                                string ret2 = string.Join(",", sess);
                                sb.Append(AppResources.UnableToDownloadSessions);
                                sb.Append(Environment.NewLine);
                                sb.Append(ret2);
                                sb.Append(Environment.NewLine);
                            }
                            if(failed2.Count > 0)
                            {
                                var sess = failed2.Select(f => f.Session.ToString());
                                string ret2 = string.Join(",", sess);
                                sb.Append(AppResources.UnableToDownloadEvents);
                                sb.Append(Environment.NewLine);
                                sb.Append(ret2);
                            }
                            Compliance.Popups.UserAlerts.AlertUserWait(sb.ToString());
                        }
                    }
                }
            }
            else
            {
                Compliance.Popups.UserAlerts.AlertUserWait("Communication with device failed to complete");
            }
            base.NFCClosed(failMessage);
        }

        private string _DeleteButtonLabel;
        public string DeleteButtonLabel
        {
            get { return _DeleteButtonLabel; }
            set
            {
                // Delete is re-evaluated only when the label actually changed.
                if (SetProperty(ref _DeleteButtonLabel, value))
                {
                    Delete.ChangeCanExecute();
                }
            }
        }
    }

    /// <summary>
    /// Adapts three delegates to IObserver; a null delegate is skipped.
    /// </summary>
    class Observer<T> : IObserver<T>
    {
        private readonly Action<T> _onNext;
        private readonly Action<Exception> _onError;
        private readonly Action _onCompleted;

        public Observer(Action<T> onNext, Action<Exception> onError, Action onCompleted)
        {
            _onNext = onNext;
            _onError = onError;
            _onCompleted = onCompleted;
        }

        public void OnNext(T value)
        {
            _onNext?.Invoke(value);
        }

        public void OnError(Exception error)
        {
            _onError?.Invoke(error);
        }

        public void OnCompleted()
        {
            _onCompleted?.Invoke();
        }
    }
}
