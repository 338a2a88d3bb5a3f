/*
 * Builds a FactorySettingsModel from the device and container, binds this view to it, and passes
 * the page container's Open and Close calls straight through to that model.
 */
using Compliance.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.ComboBox;

using Language.ResX;

using SST1.ViewModels;

using ComplianceInterfaces;

namespace SST1.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FactorySettings : ContentView, IPage
    {
        public FactorySettingsModel Model { get; set; }

        public FactorySettings(ComplianceInterfaces.IDevice device, object container)
        {
            InitializeComponent();
            Model = new FactorySettingsModel(device, container);
            // Bindings declared in the XAML resolve against Model only once it becomes the
            // BindingContext here.
            this.BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }
    }
}
