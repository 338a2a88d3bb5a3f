/*
 * Backs the gas bottle confirmation screen with a GasBottleConfirm2 view model, created and bound
 * in the constructor. The container's Open and Close calls go straight to that model.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class GasBottleConfirm : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.GasBottleConfirm2 Model { get; set; }

        public GasBottleConfirm()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.GasBottleConfirm2();
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            // Nothing is checked here, so the model must cope with whatever page_data the
            // container supplies.
            Model.Open(pageContainer, page_data);
        }
    }
}
