/*
 * Shows the event log of one device and exports it as a CSV file for sharing. Open takes a
 * SelectableDevice from page_data, fills the name and serial fields, then loads the device's
 * events asynchronously into Logs. SendEvents writes Logs to EventFileList.FilePath through
 * CreateCSV and shares that file only if the write succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using Xamarin.Forms;
using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using Compliance.ViewModels;
using UIBits.Controls;
using ComplianceLib.Views.EventLogs;
using System.Globalization;


namespace ComplianceLib.ViewModels.EventLogs
{
    public class EventList : BaseViewWithBackModel
    {
        SelectableDevice _device;
        List<EventLog> _Logs;
        string _DeviceName;
        string _SerialNumber;

        public Command SendEvents { get; set; }

        public EventList()
        {
            Title = Language.ResX.AppResources.Event_Log;
            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });
            Back = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.EventLogs.EventFileList>());
            });
            // The can-execute delegate always returns true, so the command stays enabled even
            // before Logs has loaded.
            SendEvents = new Command(async () =>
            {
                if (await CreateCSV())
                {
                    await Helpers.Share.ShareFile(EventFileList.FilePath, Language.ResX.AppResources.Event_Log);
                }
            }, () => { return true; });
        }

        /// <summary>
        /// Returns true once the file is written and closed. On any exception it shows an alert,
        /// logs the message and returns false, so SendEvents skips sharing.
        /// </summary>
        async Task<bool> CreateCSV()
        {
            try
            {
                string csvpath = EventFileList.FilePath;

                if (File.Exists(csvpath))
                    File.Delete(csvpath);

                // Uses the current culture's list separator; with ";" as the separator, a header
                // "A,B" becomes "A;B".
                string CSVsep = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                string header = Language.ResX.AppResources.EventLogCSVHeader.Replace(",", CSVsep);
                using (StreamWriter logcsv = new StreamWriter(csvpath))
                {
                    // Writing U+FEFF first puts a UTF-8 byte order mark (EF BB BF) at the start of
                    // the file, because this StreamWriter encodes UTF-8.
                    logcsv.Write('\uFEFF');
                    logcsv.WriteLine(header);
                    EventFileList.CreateLogCSVContent(logcsv, _device, Logs);
                }
                return true;
            }
            catch (Exception ex)
            {
                AlertPopup.ShowAlert(Language.ResX.AppResources.Share, Language.ResX.AppResources.ProblemCreatingCSV + Environment.NewLine + ex.Message);
                ComplianceDebug.Log.Error("Problem creating CSV: " + ex.Message);
            }
            return false;
        }

        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            _device = (SelectableDevice)page_data;
            DeviceName = _device.Name;
            SerialNumber = _device.SerialNumber;

            // Logs stays null from construction until this await completes.
            Logs = await EventLog.GetEvents(_device.ID);
        }

        public List<EventLog> Logs
        {
            get { return _Logs; }
            set { SetProperty(ref _Logs, value); }
        }

        public string DeviceName
        {
            get { return _DeviceName; }
            set { SetProperty(ref _DeviceName, value); }
        }

        public string SerialNumber
        {
            get { return _SerialNumber; }
            set { SetProperty(ref _SerialNumber, value); }
        }
    }
}
