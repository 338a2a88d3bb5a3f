/*
 * Pairs the XAML connectivity view with a ConnectivityViewModel it constructs and binds to,
 * leaving all behaviour to the model, and forwards Open and Close without extra logic.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.Interfaces;
using ComplianceLib.ViewModels.Common;

namespace ComplianceLib.Views.Common
{
    public partial class ConnectivityView : ContentView, IPage
    {
        public ConnectivityViewModel Model { get; set; }

        public ConnectivityView()
        {
            InitializeComponent();

            Model = new ConnectivityViewModel();
            BindingContext = Model;
        }

        /// <summary>
        /// Close does not clear BindingContext, so the view stays bound to the same model
        /// afterwards.
        /// </summary>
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
