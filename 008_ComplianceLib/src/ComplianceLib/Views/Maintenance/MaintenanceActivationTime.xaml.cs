/*
 * Code-behind for a row showing a localized activation-time caption beside the bound
 * SelectedTimeLabel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Maintenance
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaintenanceActivationTime : ContentView
    {
        public MaintenanceActivationTime()
        {
            // The time label stays empty until an inherited or assigned BindingContext supplies
            // SelectedTimeLabel.
            InitializeComponent();
        }
    }
}
