/*
 * Shows device sessions in a grid bound to a new view model, with Open and Close passed to the
 * model. Column widths come from an EventFileListColumnSizer that is given this view, which
 * implements IColumnWidthProvider.
 */
using Compliance.Interfaces;
using ComplianceInterfaces;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.XForms.TabView;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using ComplianceLib.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.DataLogs
{
    [SuppressMessage("br", "XFOUT005", Justification = "IDE Path Errors")]
    public partial class DeviceSessions : ContentView, IPage, IColumnWidthProvider
    {
        public ComplianceLib.ViewModels.DataLogs.DeviceSessions Model { get; set; }
        public DeviceSessions()
        {
            InitializeComponent();
            Model = new ComplianceLib.ViewModels.DataLogs.DeviceSessions();
            BindingContext = Model;
            // The view passes itself in as the width provider, so GetRatio below is used for this
            // grid's columns.
            dataGrid.GridColumnSizer = new EventFileListColumnSizer(dataGrid,this);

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
            // Date gets six shares; with Readings and Selected that is 6 of 9 units. Selected and
            // any unknown column get 1.
            switch (columnname)
            {
                case "Date":
                    return 6;
                case "Readings":
                    return 2;
                case "Selected":
                    return 1;
            }
            return 1;
        }
    }
}
