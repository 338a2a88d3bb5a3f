/*
 * Lists the saved data-log session files for one device and serial number, and lets the user share
 * selected sessions as CSV files or delete them. Open takes a session as page data, then reloads
 * the list inside a busy popup when the device session changes. Each loaded entry gets this object
 * as its Listener, so selection changes call FileSelectionChanged. That updates CountSelected,
 * which decides whether the send and delete commands can run. The isExecuting flag is shared by
 * every command and keeps a second action from starting while one is still running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.DataLogs {
    public class DeviceSessions : BaseViewWithBackModel, IFileSelectedListener {
        /// <summary>
        /// Set when a command starts. It is cleared when send or delete finishes and again in Open,
        /// so taps made while an action is running are ignored.
        /// </summary>
        private bool isExecuting;
        private bool isOpen;
        private CalCertificatesInfo _selectedDeviceSession;

        public Command SendSessions { get; set; }
        public Command DeleteSessions { get; set; }

        public DeviceSessions() {
            Title = AppResources.DatalogSessions;
            Sessions = new ObservableCollection<CalCertificatesInfo>();
            isOpen = false;
            // Exit and Back set the guard but do not clear it, because the view is left at that
            // point; the next Open clears it.
            Exit = new Command(() => {
                if(isExecuting)
                    return;
                isExecuting = true;
                LoadHomeView(true);
            });

            Back = new Command(() => {
                if(isExecuting)
                    return;
                isExecuting = true;
                // Returns to the session list and hands back the device session this view was
                // opened with.
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.DataLogs.SessionList>(), _selectedDeviceSession, false);
            });

            SendSessions = new Command(
                () => {
                    if(isExecuting)
                        return;
                    isExecuting = true;
                    SendSelectedFiles();
                },
                () => {
                    // Send and delete are only enabled when no action is running and at least one
                    // entry is selected.
                    return !isExecuting && CountSelected > 0;
                }
            );

            DeleteSessions = new Command(
                () => {
                    if(isExecuting)
                        return;
                    isExecuting = true;
                    DeleteSelectedFiles();
                },
                () => {
                    return !isExecuting && CountSelected > 0;
                }
            );
        }

        private async void SendSelectedFiles() {
            List<string> files = new List<string>();
            // The worker callback fills files, and the completion callback shares that same list.
            Popups.Busy.ShowBusy(AppResources.DatalogSessions, AppResources.CreatingCSVFiles,
                (obj, progress) => {
                    int selected = 0;
                    foreach(CalCertificatesInfo file in _sessions) {
                        if(file.Selected) {
                            string filename = DataLog.ConvertToCSV(file.FilePath);
                            files.Add(filename);
                            ++selected;
                            // With three entries selected, this reports 1/3, 2/3 and then 1.0.
                            progress.Report((double)selected / (double)CountSelected);
                        }
                    }
                    return true;
                },
                async (obj) => {
                    if(files.Count > 0)
                        await Helpers.Share.ShareFiles(files.ToArray(), AppResources.DatalogSessions);
                    isExecuting = false;
                },
                (obj) => {
                    isExecuting = false;
                },
                null);
        }

        private async void DeleteSelectedFiles() {
            List<CalCertificatesInfo> removeFiles = new List<CalCertificatesInfo>();
            // The first exception ends the loop. Entries deleted before it are still removed
            // below, while the failing entry and later ones stay in the list.
            try {
                foreach(CalCertificatesInfo file in _sessions) {
                    if(file.Selected) {
                        File.Delete(file.FilePath);
                        removeFiles.Add(file);
                    }
                }
            }
            catch(Exception ex) {
                Log.Error("Exception deleting " + ex.Message, "DeleteSelectedFiles");
            }
            // Removal happens after the loop because removing items from an ObservableCollection
            // while enumerating it with foreach throws.
            foreach(CalCertificatesInfo removeFile in removeFiles) {
                _sessions.Remove(removeFile);
            }
            isExecuting = false;
            // Recounts the selection, because the removed entries were selected ones.
            UpdateCountSelected();
        }

        private int _CountSelected;
        public int CountSelected {
            get {
                return _CountSelected;
            }
            set {
                // Each change makes both commands run their can-execute checks again.
                SetProperty(ref _CountSelected, value);
                SendSessions.ChangeCanExecute();
                DeleteSessions.ChangeCanExecute();
            }
        }

        public override void Open(IPageContainer pageContainer, object page_data) {
            base.Open(pageContainer, page_data);
            isExecuting = false;
            isOpen = true;
            CountSelected = 0;
            // Clearing this means that choosing the same session again still counts as a change in
            // the SelectedSession setter.
            _SelectedSession = null;
            // An empty property name tells the bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
            // The list is reloaded when there is no current session, when no page data is given
            // (the current session is reused), or when the file path differs. A session with the
            // same path keeps the existing list.
            if(_selectedDeviceSession == null || page_data == null || _selectedDeviceSession.FilePath != ((CalCertificatesInfo)page_data).FilePath) {
                _selectedDeviceSession = (CalCertificatesInfo)page_data ?? _selectedDeviceSession;
                _sessions.Clear();
                DeviceName = _selectedDeviceSession.DeviceName;
                SerialNumber = _selectedDeviceSession.SerialNumber;
                IsBusy = true;
                Popups.Busy.ShowBusy(AppResources.DatalogSessions, AppResources.ReadingSessionFiles,
                    (obj, progress) => {
                        ReadSessions(progress);
                        return true;
                    }, (obj) => {
                    }, (obj) => {
                    }
                    , _selectedDeviceSession);
            }
        }

        public override void Close() {
            base.Close();
            isOpen = false;
        }

        private string _DeviceName;
        public string DeviceName {
            get {
                return _DeviceName;
            }
            set {
                SetProperty(ref _DeviceName, value);
            }
        }

        private string _SerialNumber;
        public string SerialNumber {
            get {
                return _SerialNumber;
            }
            set {
                SetProperty(ref _SerialNumber, value);
            }
        }
        private CalCertificatesInfo _SelectedSession;

        public CalCertificatesInfo SelectedSession {
            get {
                return _SelectedSession;
            }
            set {
                if(SetProperty(ref _SelectedSession, value) && _SelectedSession != null) {
                    // A one-shot timer, since returning false stops it. After 100 ms it records
                    // the tapped session as the current one and opens its data view.
                    Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () => {
                        _selectedDeviceSession = _SelectedSession;
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.DataLogs.DataView>(), _SelectedSession, false);
                        return false;
                    });
                }
            }
        }

        private ObservableCollection<CalCertificatesInfo> _sessions;
        public ObservableCollection<CalCertificatesInfo> Sessions {
            get {
                return _sessions;
            }
            set {
                _sessions = value;
            }
        }

        private void ReadSessions(IProgress<double> progress) {
            List<CalCertificatesInfo> sessions = new List<CalCertificatesInfo>();
            // Files are looked up by the device's setting name, and only those whose parsed serial
            // number matches the current session are kept.
            List<string> files = DependencyService.Get<ISave>().ReadLogSessionFiles(_selectedDeviceSession.Device.SettingName);
            int count = 0;
            int totalFiles = files.Count;
            foreach(string filename in files) {
                try {
                    CalCertificatesInfo info = new CalCertificatesInfo(_selectedDeviceSession.Device, _selectedDeviceSession.Device.Name, filename);
                    if(info.SerialNumber.Equals(_selectedDeviceSession.SerialNumber)) {
                        info.Listener = this;
                        sessions.Add(info);
                    }
                    ++count;
                    // Only files that parse are counted; for example, with four files where one
                    // throws, the last report is 3/4.
                    progress.Report((double)count / (double)totalFiles);
                }
                catch(Exception ex) {
                    Log.Error("Failed to parse filename: " + filename + " " + ex.Message, "ReadSessions");
                }
            }
            // The parsed entries are gathered first and then added on the main thread, because
            // Sessions is a UI-bound collection.
            MainThread.BeginInvokeOnMainThread(() => {
                foreach(CalCertificatesInfo session in sessions) {
                    Sessions.Add(session);
                }
                IsBusy = false;
            });
        }

        /// <summary>
        /// Counts selected entries again from scratch instead of tracking them one by one, so the
        /// result always matches the list.
        /// </summary>
        void UpdateCountSelected() {
            int selected = 0;
            foreach(CalCertificatesInfo file in _sessions) {
                if(file.Selected) {
                    ++selected;
                }
            }
            CountSelected = selected;
        }

        #region IFileSelectedListener 
        /// <summary>
        /// The arguments are ignored, and the selection is recounted from the whole list.
        /// </summary>
        public void FileSelectionChanged(CalCertificatesInfo file, bool selected) {
            UpdateCountSelected();
        }
        #endregion

    } // End of class
} // End of namespace
