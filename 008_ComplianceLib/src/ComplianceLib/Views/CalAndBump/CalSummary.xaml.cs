/*
 * Gives the calibration summary screen its own view model, binds the XAML to it, and forwards the
 * container's Open and Close requests to that model as they arrive.
 */
using System;
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceLib.ViewModels.CalAndBump;

namespace ComplianceLib.Views.CalAndBump
{
public partial class CalSummary : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.CalSummary Model { get; set; }

		public CalSummary()
		{
			InitializeComponent();
            Model = new ViewModels.CalAndBump.CalSummary();
            BindingContext = Model;
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            // The container and page data reach the model unchanged.
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }

    }

}
