/*
 * Wraps a XAML gas-bottle list view around a GasBottleListViewModel created in the constructor and
 * used as its binding source, and relays host Open and Close calls to that model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.Interfaces;
using ComplianceLib.ViewModels.Common;

namespace ComplianceLib.Views.Common
{
    public partial class GasBottleListView : ContentView, IPage
    {
        public GasBottleListViewModel Model { get; set; }

        public GasBottleListView()
        {
            InitializeComponent();

            Model = new GasBottleListViewModel();
            BindingContext = Model;
        }
            
        /// <summary>
        /// The model is built once per view, so every Open on this view reaches the same model
        /// instance.
        /// </summary>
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
