/*
 * Creates a maintenance view whose XAML labels and buttons bind to a new MaintenanceModel; the
 * model becomes the binding context and is then opened with the constructor's page container.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Compliance.Interfaces;

using SST1.ViewModels;

namespace SST1.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Maintenance : ContentView
    {
        public MaintenanceModel Model { get; set; }

        public Maintenance(IPageContainer container)
        {
            this.InitializeComponent();

            Model = new MaintenanceModel();

            BindingContext = Model;
            Model.Open(container, null);
        }
    }
}
