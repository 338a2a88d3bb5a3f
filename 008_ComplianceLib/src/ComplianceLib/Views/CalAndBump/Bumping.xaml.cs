/*
 * Binds the view to a new Bumping2 view model and forwards the IPage Open and Close calls to it
 * unchanged.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Compliance.ViewModels;
using ComplianceLib.ViewModels.CalAndBump;
using Compliance.Interfaces;

namespace ComplianceLib.Views.CalAndBump
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Bumping : ContentView, IPage
    {
        public Bumping()
        {
            InitializeComponent();
            // Model and BindingContext share this one instance, created once per view.
            Model = new Bumping2();
            this.BindingContext = Model;
        }

        public Bumping2 Model { get; set; }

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
