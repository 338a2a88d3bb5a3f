/*
 * Pairs the calibration-done screen with a new view model at construction and relays the
 * container's open and close requests to that model without changes.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class CalDone : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.CalDone Model { get; set; }

        public CalDone()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.CalDone();
            // The XAML elements built by InitializeComponent inherit this context, so their
            // bindings resolve against Model.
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
