/*
 * Exposes the empty vertical StackLayout declared in the XAML through a read-only property, so
 * callers can add child controls to this view.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfPdfViewer.XForms;
using CommonDevice;
using ComplianceData;
using Syncfusion.SfDataGrid.XForms;
using Language.ResX;
using UIBits.Controls;

namespace ComplianceLib.Views.Maintenance
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaintenanceDeviceSpecific : ContentView
    {
        public MaintenanceDeviceSpecific()
        {
            // This call builds the XAML tree and assigns stckLayout, so Stack returns null until
            // it has run.
            InitializeComponent();
        }

        /// <summary>
        /// Returns the same layout instance every time.
        /// </summary>
        public StackLayout Stack
        {
            get
            {
                return stckLayout;
            }
        }
    }
}
