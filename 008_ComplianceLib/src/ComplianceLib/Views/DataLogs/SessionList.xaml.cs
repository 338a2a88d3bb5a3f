/*
 * Code-behind for the session list grid, which creates and binds its view model and forwards open
 * and close calls. It also installs a column sizer and passes itself in as the
 * IColumnWidthProvider, so the sizer can call GetRatio for each column's width weight.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceInterfaces;
using ComplianceLib.ViewModels;
using ComplianceLib.ViewModels.DataLogs;
using Syncfusion.Pdf;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.DataLogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SessionList : ContentView, IPage, IColumnWidthProvider
    {

        public ViewModels.DataLogs.SessionList Model { get; set; }

        public SessionList()
        {
            this.InitializeComponent();

            this.Model = new ViewModels.DataLogs.SessionList();

            this.BindingContext = this.Model;

            // The sizer is set after InitializeComponent, because dataGrid does not exist until
            // the XAML is loaded.
            dataGrid.GridColumnSizer = new EventFileListColumnSizer(dataGrid, this);
        }
        public void Close()
        {
            this.Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            this.Model.Open(pageContainer, page_data);
        }

        /// <summary>
        /// Returns a weight by column name: Date and DeviceName give 2, SerialNumber gives 3, and
        /// any other name, including null, gives 1.
        /// </summary>
        public int GetRatio(string columnname)
        {
            switch (columnname)
            {
                case "Date":
                    return 2;
                case "DeviceName":
                    return 2;
                case "SerialNumber":
                    return 3;
                default:
                    return 1;
            }
        }
    }
}
