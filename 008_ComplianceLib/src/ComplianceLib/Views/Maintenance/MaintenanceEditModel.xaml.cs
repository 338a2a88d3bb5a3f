/*
 * Shows the model picker and, when Model is assigned, makes that DeviceModel the binding context,
 * so the combo box's Options, SelectedModel and ModelName bindings read from it.
 */
using ComplianceLib.ViewModels.Maintenance;
using Language.ResX;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Maintenance
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaintenanceEditModel : ContentView
    {
        private DeviceModel _model;

        public MaintenanceEditModel()
        {
            InitializeComponent();
        }

        public DeviceModel Model
        { 
            get => _model; 
            set 
            { 
                _model = value;
                // This reads back through the getter, so _model must be set on the line above
                // first.
                BindingContext = Model;
            } 
        }
    }
}
