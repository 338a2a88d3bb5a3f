/*
 * Page view for initial setup (the mode chooser) that creates its own InitialSetupViewModel as
 * binding context and forwards Open and Close to it; the static create returns the one
 * InitialSetupView that PageFactory keeps.
 */
using Compliance.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Compliance.Views.InstallViews;
using Compliance.ViewModels;

namespace Compliance.Views
{
    public partial class InitialSetupView : ContentView, IPage
    {
        public InitialSetupViewModel Model { get; set; }
        public InitialSetupView()
        {
            InitializeComponent();
            Model = new InitialSetupViewModel();
            BindingContext = Model;
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }

        public static ContentView create()
        {
            return PageFactory.Instance.GetView<InitialSetupView>();
        }
    }
}
