/*
 * Ties a XAML view to a ChangeSummaryViewModel built in the constructor and made its binding
 * context, so the state lives in the model and Open and Close only delegate.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.ViewModels.Common;
using Compliance.Interfaces;

namespace ComplianceLib.Views.Common
{
    public partial class ChangeSummary : ContentView, IPage
    {
        public ChangeSummaryViewModel Model { get; set; }

        public ChangeSummary()
        {
            InitializeComponent();

            Model = new ChangeSummaryViewModel();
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
