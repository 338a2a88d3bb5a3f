/*
 * Hosts the event list grid. The constructor binds a new EventList view model and attaches the
 * same column sizer type the device list uses, with this view as the source of width ratios. Open
 * and Close pass straight to the view model, page data included.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.EventLogs;
using Xamarin.Forms;
using ComplianceLib.ViewModels;

namespace ComplianceLib.Views.EventLogs
{
    public partial class EventList : ContentView, IPage, ComplianceInterfaces.IColumnWidthProvider
    {
        public ViewModels.EventLogs.EventList Model { get; set; }

        public EventList()
        {
            InitializeComponent();
            Model = new ViewModels.EventLogs.EventList();
            BindingContext = Model;
            dataGrid.GridColumnSizer = new EventFileListColumnSizer(dataGrid, this);
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public int GetRatio(string columnname)
        {
            switch (columnname)
            {
                // Detail weighs 8 against 5 each for Date and Event, so with those three columns
                // it gets 8/18 of the width.
                case "Date": return 5;
                case "Event": return 5;
                case "Detail": return 8;
                default:return 1;
            }
        }
    }
}
