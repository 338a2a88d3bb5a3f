/*
 * Binds the pairing information screen to a new PairInfoModel and forwards the page container's
 * open and close calls to it, passing the container and page data as received.
 */
namespace ComplianceLib.Views.BLE
{
    using Compliance.Interfaces;
    using ComplianceLib.ViewModels.BLE;
    using System;
    using Serilog;
    using Xamarin.Forms;
    public partial class PairInfo : ContentView, IPage
    {
        public PairInfoModel Model { get; set; }

        public PairInfo()
        {
            InitializeComponent();
            Model = new PairInfoModel();
            // Bindings follow this instance, not later values written to Model.
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

    }
}
