/*
 * Runs the enforcer test controls. The view binds a new view model, opens and closes the
 * EnforcerStatus control together with it, and passes each status update from that control on to
 * the model.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Diagnostics.CodeAnalysis;
using USBComms;

namespace ComplianceLib.Views.Enforcer
{
	[SuppressMessage("br", "XFOUT005", Justification = "IDE Path Errors")]
	public partial class TestControl : ContentView, IPage
    {
	    public ComplianceLib.ViewModels.Enforcer.TestControl Model { get; set; }
	    public TestControl()
        {
            InitializeComponent();

		    Model = new ComplianceLib.ViewModels.Enforcer.TestControl();
	        BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
            EnforcerStatus.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            EnforcerStatus.Open(pageContainer, page_data);
            Model.Open(pageContainer, page_data);

        }
        /// <summary>
        /// Passes each status reported by the EnforcerStatus control on to the model unchanged.
        /// </summary>
        private void EnforcerStatus_EnforcerStatusUpdate(EnforcerSystemStatus s)
        {
            Model.EnforcerStatusUpdate(s);
        }
    }
}
