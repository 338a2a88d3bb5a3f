/*
 * Setup screen that binds to its own view model and forwards open, close and save to it, exposing
 * Save as a page with save.
 */
using ComplianceLib.ViewModels.Enforcer;
using Compliance.Interfaces;
using Compliance.ViewModels;
using UIBits;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Enforcer
{
    public partial class Setup : ContentView, IPageWithSave
    {
        public ComplianceLib.ViewModels.Enforcer.Setup Model { get; set; }
        public Setup()
        {
            this.InitializeComponent();

            // Replacing Model later leaves BindingContext on this instance.
            Model = new ComplianceLib.ViewModels.Enforcer.Setup();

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

        public void Save()
        {
            Model.Save();
        }
    }
}
