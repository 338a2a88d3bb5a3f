/*
 * Hosts a device-list page whose state lives in DevicesViewModel: the constructor builds the model
 * and makes it the binding source, and the IPage Open and Close calls go straight to it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ComplianceLib.ViewModels.BLE;
using Compliance.ViewModels;
using Compliance.Interfaces;
using ComplianceData;

namespace ComplianceLib.Views.BLE
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevicesView : ContentView, IPage
    {
        public DevicesView()
        {
            InitializeComponent();

            // Created once per view; assigning Model later does not change BindingContext.
            Model = new DevicesViewModel();
            this.BindingContext = Model;
        }

        public DevicesViewModel Model { get; set; }

        #region IPage

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }

        #endregion IPage
    }
}
