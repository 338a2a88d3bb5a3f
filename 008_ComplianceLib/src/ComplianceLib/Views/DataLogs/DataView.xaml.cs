/*
 * Hosts a data log grid and a tab view as a page. The constructor binds a new view model. Open
 * hands the grid control to the model before opening it, and Close passes straight through. Tab
 * headers are recoloured whenever the selection changes, and GetRatio supplies column width
 * ratios.
 */
using Compliance.Data;
using Compliance.Interfaces;
using Syncfusion.XForms.TabView;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Language.ResX;
using System.Diagnostics.CodeAnalysis;

namespace ComplianceLib.Views.DataLogs
{
	[SuppressMessage("br", "XFOUT005", Justification = "IDE Path Errors")]
	public partial class DataView : ContentView, IPage, ComplianceInterfaces.IColumnWidthProvider
    {
        public  ViewModels.DataLogs.DataView Model { get; set; }
        public DataView()
        {
            InitializeComponent();
            Model = new ViewModels.DataLogs.DataView();
            BindingContext = Model;
            // Colours the headers for the initial selection; the SelectionChanged handler covers
            // later changes.
            SetSelectionIndicator(tabView, tabView.SelectedIndex);
        }


        public void Open(IPageContainer pageContainer, object page_data)
        {
            // Assigned before Model.Open so the model already holds the grid when it opens.
            Model.DataGrid = dataGrid;
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }

        private void SfTabView_SelectionChanged(object sender, Syncfusion.XForms.TabView.SelectionChangedEventArgs e)
        {
            SfTabView tabView = sender as SfTabView;
            SetSelectionIndicator(tabView, e.Index);

        }

        private void SetSelectionIndicator(SfTabView tabView, int selectedIndex)
        {
            for (int i = 0; i < tabView.Items.Count; i++)
            {
                // Each tab header must be a Grid whose first child is a Label; any other header
                // layout leaves label null here.
                Label label = (tabView.Items[i].HeaderContent as Grid).Children[0] as Label;
                if (i == selectedIndex)
                {
                    label.BackgroundColor = (Color)Application.Current.Resources["WGRed"];
                }
                else
                {
                    label.BackgroundColor = (Color)Application.Current.Resources["WGBlack"];
                }
            }
        }

        public int GetRatio(string columnname)
        {
            // TimeStamp takes twice the share of any other column, e.g. 2 of 4 units when two
            // other columns are present.
            if (columnname == "TimeStamp") return 2;
            return 1;
        }
    }
}
