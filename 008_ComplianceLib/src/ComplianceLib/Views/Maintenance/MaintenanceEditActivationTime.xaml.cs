/*
 * Shows a caption and a combo box whose list, selection and shown label bind to an ActivationTime;
 * assigning Model supplies that object to the bindings.
 */
using ComplianceLib.ViewModels.Maintenance;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.XForms.ComboBox;
using UIBits.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Maintenance
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaintenanceEditActivationTime : ContentView
    {
        private ActivationTime _model;
        public MaintenanceEditActivationTime()
        {
            InitializeComponent();
        }

        public ActivationTime Model
        {
            get => _model;
            set
            {
                _model = value;
                // Each assignment swaps the BindingContext, so the list, selection and label
                // re-read from the new object.
                BindingContext = Model;
            }
        }
    }
}
