/*
 * Binds this XAML view to a session-extractor view model created in its constructor, and relays
 * the host's Open and Close calls to that model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ComplianceLib.ViewModels.DataLogs;
using Compliance.Interfaces;

namespace ComplianceLib.Views.DataLogs
{
    public partial class SessionExtractor : ContentView, IPage
    {
        public ViewModels.DataLogs.SessionExtractor Model { get; set; }

        public SessionExtractor()
        {
            InitializeComponent();

            Model = new ComplianceLib.ViewModels.DataLogs.SessionExtractor();
            // BindingContext is set only here, so assigning a new Model later leaves the view
            // bound to this first instance.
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
