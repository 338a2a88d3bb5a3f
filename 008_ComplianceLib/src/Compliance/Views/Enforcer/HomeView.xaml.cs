/*
 * Hosts the enforcer home screen and binds it to a new enforcer HomeViewModel. Open starts the
 * model before the server and enforcer status controls and then pokes the server-status control.
 * Close tears them down in the reverse order, with the model last. Two handlers pass enforcer
 * system and sensor status objects straight on to the model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Compliance.Views.Enforcer
{
    public partial class HomeView : ContentView, Interfaces.IPage
    {
        public ViewModels.Enforcer.HomeViewModel Model { get; set; }
        public HomeView()
        {
            InitializeComponent();
            Model = new ViewModels.Enforcer.HomeViewModel();
            BindingContext = Model;
        }
        public void Close()
        {
            ServerStatus.Close();
            EnforcerStatus.Close();
            Model.Close();
        }
        public void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
            ServerStatus.Open(pageContainer, page_data);
            EnforcerStatus.Open(pageContainer, page_data);
            ServerStatus.Poke();
        }
        /// <summary>
        /// Forwards the status object unchanged, and the model does all the handling.
        /// </summary>
        void EnforcerStatus_EnforcerStatusUpdate(USBComms.EnforcerSystemStatus s)
        {
            Model.EnforcerStatusUpdate(s);
        }
        void EnforcerStatus_EnforcerSensorUpdate(USBComms.EnforcerSensorStatus s)
        {
            Model.EnforcerSensorUpdate(s);
        }
    }
}
