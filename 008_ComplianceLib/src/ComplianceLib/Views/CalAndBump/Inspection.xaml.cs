/*
 * Binds the inspection screen to its own view model and passes the page container's open and close
 * calls to it unchanged.
 */
using Compliance.Interfaces;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class Inspection : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.Inspection Model { get; set; }

        public Inspection()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.Inspection();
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
