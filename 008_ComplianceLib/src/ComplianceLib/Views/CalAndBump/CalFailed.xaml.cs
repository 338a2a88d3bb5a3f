/*
 * Ties the calibration-failed screen to a view model made in the constructor, and relays the
 * container's open and close calls to it unchanged.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;
using Xamarin.Forms;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class CalFailed : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.CalFailed Model { get; set; }

        public CalFailed()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.CalFailed();
            BindingContext = Model;
        }

        public void Close()
        {
            // This reaches the same instance that Open used unless Model was reassigned in
            // between.
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

    }
}
