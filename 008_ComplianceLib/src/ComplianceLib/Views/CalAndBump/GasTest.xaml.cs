/*
 * Runs a gas-test page bound to its own GasTest view model, and when Globals.IsEnforcer is set
 * also drives an embedded EnforcerStatus control through the same Open and Close lifecycle.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ComplianceLib.ViewModels.CalAndBump;
using Compliance.ViewModels;
using Compliance.Interfaces;
using USBComms;
using ComplianceData;

namespace ComplianceLib.Views.CalAndBump
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GasTest : ContentView, IPage
    {
        public GasTest()
        {
            InitializeComponent();
            Model = new ComplianceLib.ViewModels.CalAndBump.GasTest();
            this.BindingContext = Model;
        }

        public ComplianceLib.ViewModels.CalAndBump.GasTest Model { get; set; }

        #region IPage

        public void Close()
        {
            // Close runs in the reverse order of Open: the enforcer status closes before the model
            // does.
            if (Globals.IsEnforcer)
            {
                EnforcerStatus.Close();
            }
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);

            if (Globals.IsEnforcer)
            {
                EnforcerStatus.Open(pageContainer, page_data);
            } 
            else
            {
                // Outside enforcer mode the status control is never opened, so it is hidden
                // instead.
                EnforcerStatus.IsVisible = false;
            }
        }

        #endregion IPage
    }
}
