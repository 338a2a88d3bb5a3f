/*
 * Gives the zero results screen a view model of its own, bound in the constructor, and forwards
 * the page container's Open and Close requests to it.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class ZeroResults : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.ZeroResults Model { get; set; }

        public ZeroResults()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.ZeroResults();
            BindingContext = Model;
        }

        public void Close()
        {
            // If Model has been set to null, this throws NullReferenceException.
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

    }
}
