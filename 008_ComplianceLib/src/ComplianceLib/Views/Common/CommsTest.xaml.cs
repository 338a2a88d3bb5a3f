/*
 * Creates the comms-test view model alongside its XAML view and sets it as the binding context, so
 * the controls in the markup read from it; Open and Close from the page host are handed to it.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.Interfaces;
using ComplianceLib.ViewModels.Common;
using Syncfusion.XForms.TabView;
using UIBits;
using Compliance;
using Upgrades;

namespace ComplianceLib.Views.Common
{
    public partial class CommsTest : ContentView, IPage
    {
        public ViewModels.Common.CommsTest Model { get; set; }

        public CommsTest()
        {
            InitializeComponent();

            Model = new ComplianceLib.ViewModels.Common.CommsTest();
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
    }
}
