/*
 * Creates a BumpResult2 view model, makes it the binding context, and forwards the container's
 * Open and Close calls to it with their arguments untouched.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class BumpResult : Xamarin.Forms.ContentView, IPage
    {
        public BumpResult2 Model { get; set; }

        public BumpResult()
        {
            InitializeComponent();
            Model = new BumpResult2();
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            // If Model has been set to null, this throws NullReferenceException.
            Model.Open(pageContainer, page_data);
        }

    }
}
