/*
 * Hosts the reset screen, creating one ResetModel at construction and forwarding the container's
 * open and close calls to it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Compliance.ViewModels;
using SST1.ViewModels;
using Compliance.Interfaces;

namespace SST1.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Reset : ContentView, IPage
    {
        public ResetModel Model { get; set; }

        public Reset ()
        {
			InitializeComponent ();
            this.Model = new ResetModel();
            // The Prompt1 and Prompt2 labels in the layout read their text from this model.
            this.BindingContext = this.Model;
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }
    }
}
