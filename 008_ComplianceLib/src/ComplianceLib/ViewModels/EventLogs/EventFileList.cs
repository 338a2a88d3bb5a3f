/*
 * Lists devices so their stored event logs can be exported to a CSV file and shared, or opened one
 * device at a time. Open takes the device list as page data. Each SelectableDevice whose Listener
 * points here calls SelectionChanged whenever its Selected flag is set, and the count of selected
 * devices enables or disables SendEvents. SendEvents calls CreateCSV, which writes one row per
 * stored event of every selected device into a fixed file, and shares that file only if writing
 * succeeded. Setting SelectedDevice to a device opens its event list after a short timer.
 * GenerateEvents replaces all stored devices and events with test data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Compliance.Data;
using Compliance.ViewModels;
using Xamarin.Forms;
using UIBits.Controls;
using Language.ResX;
using ComplianceInterfaces;
using Compliance;

namespace ComplianceLib.ViewModels.EventLogs
{
    public class EventFileList : BaseViewWithBackModel, IDeviceSelectionChangedListener
    {
        private bool isOpen;
        private bool _AllowRefresh;
        private bool _IsDeviceSelected;
        private bool _IsOneDeviceSelected;
        private SelectableDevice _SelectedDevice;
        /// <summary>
        /// Backing list for Devices. It stays null until Open or the Devices getter assigns it, and
        /// SelectionChanged and CreateCSV loop over this field directly, so Open must have run
        /// first.
        /// </summary>
        private List<SelectableDevice> _devices;

        public Command SendEvents { get; set; }
        public Command ViewEvents { get; set; }
        public Command GenerateEvents { get; set; }

        public Command Load { get; set; }

        public EventFileList() : base()
        {
            this.Title = AppResources.Event_Log;

            isOpen = false;

            Load = new Command(() =>
            {
            });

            this.Exit = new Command(() =>
            {
                LoadHomeView(true);
            });

            // Unlike Exit, Back goes home and then pops up the menu for the current access level,
            // so the user lands on the menu.
            this.Back = new Command(() =>
            {
                LoadHomeView(false);
                var accesslevel = ComplianceData.Globals.AccessLevel;
                var menus = Menu.Menu.GetMenu(accesslevel);
                _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<Views.Menu.MenuView>(), menus);
            });


            // Sharing only happens when CreateCSV returns true. On failure CreateCSV has already
            // shown an alert, so nothing more is done here.
            SendEvents = new Command(async () =>
            {
                if (await CreateCSV())
                {
                    await Helpers.Share.ShareFile(FilePath, AppResources.Event_Log);
                }
            }, () =>
            {
                // Enabled while at least one device is selected. The IsDeviceSelected setter calls
                // ChangeCanExecute so the button's state follows it.
                return IsDeviceSelected;
            });

            ViewEvents = new Command(() =>
            {
                // The command can run while the enabling flag is true, but it still does nothing
                // when no device is current.
                if (SelectedDevice != null)
                {
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.EventLogs.EventList>(), SelectedDevice);
                }
            }, () =>
            {
                return IsOneDeviceSelected;
            });

            // Seeds test data: it wipes all device and event records, then registers three devices
            // (one of type 2, two of type 261) with fixed serial numbers and adds their events.
            // Each device goes through DeviceScanned before its events are added.
            GenerateEvents = new Command(async () =>
            {
                //Use this command on  a build to generate current test conditions.
                await Compliance.Data.Device.DeleteAll();
                await Compliance.Data.EventLog.DeleteAll();
                var dev = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == 2);
                dev.SerialNumber = "ABC6653";
                await Compliance.Data.Device.DeviceScanned(dev, DateTime.Now.ToTimeStamp());
                var date = new DateTime(2020, 5, 31, 12, 0, 0);
                // Adds 101 events numbered 0 to 100. Each one is 1 day and 10 minutes after the
                // previous one, so event i sits i days and 10·i minutes after the start. The last,
                // i = 100, is 100 days and 1000 minutes (16 h 40 min) later.
                for (var i = 0; i < 101; i++)
                {
                    await Compliance.Data.EventLog.AddEvent(dev, date.ToTimeStamp(), "Test event" + i.ToString(), i.ToString(), 0, true);
                    date = date + new TimeSpan(1, 0, 10, 0);
                }
                dev = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == 261);
                dev.SerialNumber = "LONGDETAIL";
                await Compliance.Data.Device.DeviceScanned(dev, DateTime.Now.ToTimeStamp());
                await Compliance.Data.EventLog.AddEvent(dev, DateTime.Now.ToTimeStamp(), "Test event", "this event has lots of details to test the display!", 0, true);
                dev = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == 261);
                dev.SerialNumber = "1234567890123456";
                await Compliance.Data.Device.DeviceScanned(dev, DateTime.Now.ToTimeStamp());
                await Compliance.Data.EventLog.AddEvent(dev, DateTime.Now.ToTimeStamp(), "Test event", "testing", 0, true);
            }); 
        }

        /// <summary>
        /// Recomputed on every read from the path provider's folder with the fixed name
        /// EventLog.csv, so each export overwrites the previous file.
        /// </summary>
        public static string FilePath
        {
            get
            {
                return System.IO.Path.Combine(DependencyService.Get<IPathProvider>().DortetiaFolder, "EventLog.csv");
            }
        }
        /// <summary>
        /// Fields use the current culture's list separator so spreadsheet apps in that locale split
        /// them correctly. Event and detail are wrapped in quotes, with embedded quotes doubled.
        /// </summary>
        public static void CreateLogCSVContent(StreamWriter sw, SelectableDevice dev, List<Compliance.Data.EventLog> logs)
        {
            // Read again on every call, so rows always match the header that CreateCSV builds from
            // the same culture setting.
            var sep = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
            foreach (var log in logs)
            {
                sw.Write(dev.Name);
                sw.Write(sep);
                sw.Write(dev.SerialNumber);
                sw.Write(sep);
                // Date and time go into two columns. "HH" is 24-hour, so 3:05:09 pm is written as
                // 15:05:09, and "MMM" gives the month abbreviation in the current culture.
                var date = log.TimeStamp.TimeStampToDateTime();
                sw.Write(date.ToString("dd MMM yyyy"));
                sw.Write(sep);
                sw.Write(date.ToString("HH:mm:ss"));
                sw.Write(sep);
                // Appending "" turns a null Event into an empty string before Replace. For
                // example, He said "hi" is written as "He said ""hi""".
                sw.Write("\"" + (log.Event + "").Replace("\"", "\"\"") + "\"");
                sw.Write(sep);
                // Detail and ColumnDetail share one column, joined by a space only when
                // ColumnDetail is non-empty. Detail "12" with ColumnDetail "ppm" gives "12 ppm";
                // with an empty ColumnDetail it gives just "12".
                sw.Write("\"" + (log.Detail + (string.IsNullOrEmpty(log.ColumnDetail) ? "" : " " + log.ColumnDetail)).Replace("\"", "\"\"") +"\"");
                sw.WriteLine();
            }
        }

        /// <summary>
        /// Builds the export file from scratch: it deletes any old file, writes a byte order mark
        /// and the header, then appends the events of each selected device in list order. Any
        /// exception shows an alert, is logged and yields false, and a partly written file can
        /// remain. Success yields true.
        /// </summary>
        private async Task<bool> CreateCSV()
        {
            try
            {
                var filePath = FilePath;

                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                var sep = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                // The resource header is comma-separated. Swapping each comma for the list
                // separator keeps the header in step with the data rows, so with ";" the text
                // "A,B" becomes "A;B".
                var header = AppResources.EventLogCSVHeader.Replace(",", sep);
                using (var sw = new StreamWriter(filePath))
                {
                    // A leading U+FEFF lets readers detect the file's UTF-8 encoding, so non-ASCII
                    // names and details are not garbled.
                    sw.Write('\uFEFF');
                    sw.WriteLine(header);

                    foreach (var dev in _devices)
                    {
                        if (dev.Selected)
                        {
                            // Events are fetched per device inside the using block, so the writer
                            // stays open across each await until every selected device is written.
                            var logs = await Compliance.Data.EventLog.GetEvents(dev.ID);
                            CreateLogCSVContent(sw, dev, logs);

                        }
                    }
                };
                return true;
            }
            catch (Exception ex)
            {
                UIBits.Controls.AlertPopup.ShowAlert(AppResources.Share, AppResources.ProblemCreatingCSV + Environment.NewLine + ex.Message);
                ComplianceDebug.Log.Error("Problem creating CSV: " + ex.Message);
            }
            return false;
        }

        #region abstract class override functions

        /// <summary>
        /// page_data is cast straight to List&lt;SelectableDevice&gt;, so any other type throws
        /// here. Clearing SelectedDevice means picking the same device again later counts as a
        /// change and opens its list again.
        /// </summary>
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            isOpen = true;

            this.Devices = (List<SelectableDevice>)page_data;
            SelectedDevice = null;
            AllowRefresh = false;
            IsBusy = false;
        }

        public override void Close()
        {
            base.Close();
            isOpen = false;
        }
        #endregion

        /// <summary>
        /// The argument is ignored. All selected devices are recounted each time, so the result
        /// stays right even when the same flag is set twice.
        /// </summary>
        public void SelectionChanged(SelectableDevice device)
        {
            int selectedCount = 0;
            foreach (var dev in _devices)
            {
                if (dev.Selected)
                {
                    selectedCount++;
                }
            }
            IsDeviceSelected = selectedCount > 0;
        }

        #region Properties

        public bool AllowRefresh
        {
            get { return _AllowRefresh; }
            set { SetProperty(ref _AllowRefresh, value); }
        }

        public bool IsDeviceSelected
        {
            get { return _IsDeviceSelected; }
            set
            {
                // ChangeCanExecute is only called when SetProperty returns true, so repeated sets
                // of the same value leave the command alone.
                if (SetProperty(ref _IsDeviceSelected, value))
                {
                    SendEvents.ChangeCanExecute();
                }
            }
        }

        public bool IsOneDeviceSelected
        {
            get { return _IsOneDeviceSelected; }
            set 
            { 
                if (SetProperty(ref _IsOneDeviceSelected, value))
                {
                    ViewEvents.ChangeCanExecute();
                }
            }
        }

        public SelectableDevice SelectedDevice
        {
            get { return _SelectedDevice; }
            set
            {
                // Only a change to a non-null device opens the event list. The page loads on a
                // one-shot 100 ms timer (the callback returns false so it does not repeat), and it
                // reads SelectedDevice when the timer fires, not the value set here.
                if (SetProperty(ref _SelectedDevice, value) && _SelectedDevice != null)
                {
                    Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100), () =>
                    {
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.EventLogs.EventList>(), SelectedDevice);
                        return false;
                    });
                }
            }
        }

        public List<SelectableDevice> Devices
        {
            get
            {
                // Created on first read, so binding never gets null, even after a null value has
                // been set.
                if (_devices == null)
                {
                    _devices = new List<SelectableDevice>();
                }
                return _devices;
            }
            set
            {
                SetProperty(ref _devices, value);
            }
        }
        #endregion
    }
    /// <summary>
    /// A device row with a selection flag. Its only change signal is the Listener callback; no
    /// property-changed events are raised.
    /// </summary>
    public class SelectableDevice
    {
        private bool _Selected;

        public IDeviceSelectionChangedListener Listener { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public int ID { get; set; }
        public int DeviceType { get; set; }
        public DateTime Date { get; set; }
        public bool Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                // The value is stored before the listener is called, so a listener that recounts
                // selections already sees the new state. The callback fires on every set, even
                // when the value is unchanged.
                _Selected = value;
                if (Listener != null)
                {
                    Listener.SelectionChanged(this);
                }
            }
        }
    }
}
