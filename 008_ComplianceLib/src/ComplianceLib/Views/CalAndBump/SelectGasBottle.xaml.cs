/*
 * Binds the gas bottle selection screen to a view model created at construction, and relays the
 * page container's open and close calls to it.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class SelectGasBottle : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.SelectGasBottle Model { get; set; } 

        public SelectGasBottle()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.SelectGasBottle();
            // Later writes to Model through its public setter leave this binding pointing at the
            // original instance.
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
