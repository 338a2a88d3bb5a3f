/*
 * Hosts the compliance-mode home screen and binds it to a new HomeViewModel. Open opens the
 * server-status control, then the model, and then pokes the control. Close closes the model first
 * and the server-status control second.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Compliance.Views.ComplianceMode
{
    public partial class HomeView : ContentView, Interfaces.IPage
    {
        public ViewModels.ComplianceMode.HomeViewModel Model { get; set; }

        public HomeView()
        {
            InitializeComponent();
            Model = new ViewModels.ComplianceMode.HomeViewModel();
            BindingContext = Model;
        }
        public void Close()
        {
            Model.Close();
            ServerStatus.Close();
        }

        public void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            ServerStatus.Open(pageContainer, page_data);
            Model.Open(pageContainer, page_data);
            ServerStatus.Poke();
        }
    }
}
