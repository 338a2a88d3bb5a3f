/*
 * Shows live readings from a linked device next to a server status control, with a new view model
 * as binding context. Open opens the status control, then the model, then pokes the status. Close
 * shuts the model before the status control.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Diagnostics.CodeAnalysis;
using Compliance.ViewModels.DeviceLink;
using UIBits.Controls;

namespace ComplianceLib.Views.DeviceLink
{
	[SuppressMessage("br", "XFOUT005", Justification = "IDE Path Errors")]
	public partial class LiveReading : ContentView, IPage
    {
	    public Compliance.ViewModels.DeviceLink.LiveReading Model { get; set; }
	    public LiveReading()
        {
            InitializeComponent();

		    Model = new Compliance.ViewModels.DeviceLink.LiveReading();
	        BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
            ServerStatus.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            // The status control opens before the model, while the Poke below has to wait for the
            // model.
            ServerStatus.Open(pageContainer, page_data);
            Model.Open(pageContainer, page_data);

            //Must be called after Model.Open because it uses some of
            //the objects initialized there
            ServerStatus.Poke();

        }
    }
}
