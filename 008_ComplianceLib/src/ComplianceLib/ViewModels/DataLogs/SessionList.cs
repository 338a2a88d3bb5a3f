/*
 * Lists saved datalog files, one entry per device serial number, and opens the chosen one's
 * sessions. Open with no page data clears the list and runs ReadSessions inside a busy popup that
 * supplies its progress reporter. ReadSessions scans each factory device's saved file names, keeps
 * the newest file per serial number through DistinctSerialNumbers, and adds the results on the
 * main thread. Picking an entry loads the DeviceSessions view with it.
 */
using Compliance;
using Compliance.Interfaces;
using Compliance.Popups;
using Compliance.ViewModels;
using Xamarin.Forms;
using Xamarin.Essentials;
using CommonDevice;
using ComplianceDebug;
using ComplianceInterfaces;
using ComplianceLib.Views.DataLogs;
using DeviceFactory;
using Language.ResX;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ComplianceLib.ViewModels.DataLogs
{
    public class SessionList : BaseViewWithBackModel
    {
        bool isOpen;
        public SessionList()
        {
            Title = AppResources.DatalogFiles;
            Sessions = new ObservableCollection<CalCertificatesInfo>();

            isOpen = false;

            Exit = new Command(() => { LoadHomeView(true); });
            Back = new Command(() => { _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.DataLogs.ChoseLog>()); });
        }

        public override void Open(IPageContainer pageContainer , object page_data)
        {
            base.Open(pageContainer, page_data);

            isOpen = true;
            // The field is cleared without a change notice, so picking the same entry again after
            // coming back still counts as a change.
            _SelectedSession = null;
            OnPropertyChanged(string.Empty);
            if (page_data == null)
            {
                Popups.Busy.ShowBusy(AppResources.DatalogFiles, AppResources.ReadingSessionFiles,
                    (obj, progress) =>
                    {
                        // IsLogs is set while reading so the no-logs view stays hidden until the
                        // result is known.
                        IsLogs = true;
                        IsBusy = true;

                        MainThread.BeginInvokeOnMainThread(() => Sessions.Clear());
                        ReadSessions(progress);
                        return true;
                    },
                    obj => { },
                    (obj) => 
                    {
                    }, this._SelectedSession);
            }
        }

        public override void Close()
        {
            base.Close();
            isOpen = false;
        }

        CalCertificatesInfo _SelectedSession;
        public CalCertificatesInfo SelectedSession
        {
            get { return _SelectedSession; }
            set
            {
                if (SetProperty(ref _SelectedSession, value))
                {
                    if (_SelectedSession != null)
                    {
                        // The view loads after 100 ms, once, since the callback returns false.
                        Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                        {
                            _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.DataLogs.DeviceSessions>(), _SelectedSession);
                            return false;
                        });

                    }
                }
            }
        }

        private bool _IsLogs;
        public bool IsLogs
        {
            get { return _IsLogs; }
            set
            {
                SetProperty(ref _IsLogs, value);
                // IsNoLogs is set to the inverse whenever IsLogs is set.
                IsNoLogs = !_IsLogs;
            }
        }
        private bool _IsNoLogs;
        public bool IsNoLogs
        {
            get { return _IsNoLogs; }
            set { SetProperty(ref _IsNoLogs, value); }
        }

        void ReadSessions(IProgress<double> progress)
        {
            List<CalCertificatesInfo> sessions = new List<CalCertificatesInfo>();
            int count = DeviceFactory.Factory.Instance.Devices.Count;
            int i = 0;
            foreach (var dev in  DeviceFactory.Factory.Instance.Devices )
            {
                // Progress is reported before each device; with four devices it reads 0, 0.25, 0.5
                // and 0.75, then 1 after the loop.
                progress.Report( i / (double)count);
                i++;
                // Burner-model devices are skipped and get no entries.
                if (dev.HasModels && dev.DeviceModel == DeviceModel.Burner)
                {
                    continue;
                }
                var list = new List<CalCertificatesInfo>();
                var filenames = DependencyService.Get<ISave>().ReadLogSessionFiles(dev.SettingName);
                foreach (var f in filenames)
                {
                    // A file whose name fails to parse is logged and left out.
                    try
                    {
                        list.Add(new CalCertificatesInfo(dev, dev.Name, f));
                    }
                    catch( Exception ex)
                    {
                        ComplianceDebug.Log.Error("Failed to parse filename: " + ex.Message);
                    }
                }

                if (list.Count > 0)
                {
                    // One entry per serial number, the latest by Date; two files for serial A and
                    // one for B give two entries, A's being the later one.
                    foreach (var device in list.Distinct(new DistinctSerialNumbers()))
                    {
                        sessions.Add(list.Where(f => f.SerialNumber == device.SerialNumber).OrderByDescending(f => f.Date).FirstOrDefault());
                    }
                }
            }

            progress.Report(1);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                foreach (var d in sessions)
                {
                    Sessions.Add(d);
                }
                // Decided on the main thread after the add, so the no-logs view shows only when
                // nothing was found.
                IsLogs = Sessions.Count > 0;
                IsBusy = false;
            });
        }

        private ObservableCollection<CalCertificatesInfo> _sessions;
        public ObservableCollection<CalCertificatesInfo> Sessions
        {
            get { return _sessions; }
            set { _sessions = value; }
        }

    }
    public class DistinctSerialNumbers : IEqualityComparer<CalCertificatesInfo>
    {
        public bool Equals(CalCertificatesInfo x, CalCertificatesInfo y)
        {
            // Entries match on serial number alone, and hashes follow it, so Distinct keeps one
            // per serial.
            return x.SerialNumber.Equals(y.SerialNumber);
        }

        public int GetHashCode(CalCertificatesInfo obj)
        {
            return obj.SerialNumber.GetHashCode();
        }
    }

}
