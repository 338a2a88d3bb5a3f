/*
 * Settings home screen that binds its controls to a new view model and passes opening and closing,
 * with the container and page data, straight to it.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceLib.ViewModels.Enforcer;
using UIBits;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Enforcer
{
    public partial class SettingsHomePage : ContentView, IPage
    {
        public ComplianceLib.ViewModels.Enforcer.SettingsHomePage Model { get; set; }

        public SettingsHomePage()
        {
            this.InitializeComponent();

            Model = new ComplianceLib.ViewModels.Enforcer.SettingsHomePage();

            // This is set after InitializeComponent so the XAML bindings resolve against this
            // model.
            this.BindingContext = Model;
        }
        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }
        public void Close()
        {
            Model.Close();
        }
    }
}
