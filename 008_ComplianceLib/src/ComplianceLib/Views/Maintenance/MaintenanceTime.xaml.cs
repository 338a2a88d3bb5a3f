/*
 * Hosts the maintenance-due panel; its layout is compiled from markup at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Maintenance
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaintenanceTime : ContentView
    {
        public MaintenanceTime()
        {
            InitializeComponent();
        }
    }
}
