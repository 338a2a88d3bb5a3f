/*
 * Builds a view model from the device and container, binds the view to it, and passes open and
 * close calls straight to that model.
 */
using Compliance.Interfaces;
using Syncfusion.XForms.ComboBox;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace SST1.Views
{
    public partial class FunctionSettingsView : ContentView, IPage
    {
        public SST1.ViewModels.FunctionSettingsViewModel Model { get; set; }

        public FunctionSettingsView(ComplianceInterfaces.IDevice device, object container)
        {
            InitializeComponent();
            this.Model = new SST1.ViewModels.FunctionSettingsViewModel(device, container);
            // Set after Model is assigned, so the bindings resolve against the new view model.
            this.BindingContext = Model;
        }

        public void Close() { Model.Close(); }
        public void Open(IPageContainer pageContainer, object page_data) {   Model.Open(pageContainer, page_data); }
    }

}
