/*
 * Creates the span results view model, binds the XAML to it, and hands the container's open and
 * close calls to that model unchanged.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class SpanResults : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.SpanResults Model { get; set; }

        public SpanResults()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.SpanResults();
            // Bindings resolve against this instance even if Model is reassigned later.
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
