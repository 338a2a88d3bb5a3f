using Compliance;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceInterfaces;
using Language.ResX;
using Syncfusion.SfDataGrid.XForms;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.DataLogs
{
    /// <summary>
    /// Shows one stored session file: its header, its readings in the grid (time stamp and one
    /// column per channel) and its events. Back returns to that device's session list.
    /// </summary>
    public class DataView : BaseViewWithBackModel
    {
        CalCertificatesInfo _session;

        /// <summary>
        /// Set by the view before Open; Open gives it the session's columns.
        /// </summary>
        public SfDataGrid DataGrid { get; set; }

        public DataView()
        {
            Title = AppResources.DatalogSession;

            Exit = new Command(() => { LoadHomeView(true); });
            // The session goes back as page data, so the list is not read again.
            Back = new Command(() => { _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.DataLogs.DeviceSessions>(), _session, false); });
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            _session = page_data as CalCertificatesInfo;
            // Read returns null for a file that cannot be read; the screen then shows nothing.
            Log = _session == null ? null : DataLog.Read(_session.FilePath);

            DataGrid.Columns.Clear();
            if (Log != null)
            {
                DataGrid.Columns.Add(new GridColumn() { MappingName = "TimeStamp", HeaderText = AppResources.Date });
                // Each point holds only the channels that had a value, in channel order.
                for (int j = 0; j < Log.Header.Channels.Count; j++)
                {
                    DatalogChannelHeader c = Log.Header.Channels[j];
                    DataGrid.Columns.Add(new GridColumn() { MappingName = "Values[" + j + "].Value", HeaderText = c.Label + " " + c.Units });
                }
            }
            OnPropertyChanged(string.Empty);
        }

        public DataLog Log { get; private set; }

        public List<DatalogPoint> Readings => Log?.Values;

        public List<Compliance.Data.EventLog> Events => Log?.Events;
    }
}
