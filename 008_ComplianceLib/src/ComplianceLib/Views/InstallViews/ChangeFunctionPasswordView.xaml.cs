/*
 * Page for changing a function password. It builds its view model, gives the Password child
 * control that model's Password part, binds the model, and passes Open and Close to it.
 */
using Compliance.Interfaces;
using Xamarin.Forms;
using ComplianceLib.ViewModels.InstallViewModels;

namespace ComplianceLib.Views.InstallViews
{
    public partial class ChangeFunctionPasswordView : ContentView, IPage
    {
        private ChangeFunctionPasswordViewModel Model { get; set; }


        public ChangeFunctionPasswordView()
        {
            InitializeComponent();
            Model = new ChangeFunctionPasswordViewModel();
            Password.Model = Model.Password;
            BindingContext = Model;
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
