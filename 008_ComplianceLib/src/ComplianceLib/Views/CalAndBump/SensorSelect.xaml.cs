/*
 * Backs the sensor selection screen with its own view model, made the binding context in the
 * constructor. Open and Close from the page container are forwarded to it unchanged.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.CalAndBump;
using System;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class SensorSelect : Xamarin.Forms.ContentView, IPage
    {
        public ViewModels.CalAndBump.SensorSelect Model { get; set; } 

        public SensorSelect()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.SensorSelect();
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            // Page data goes to the model untouched.
            Model.Open(pageContainer, page_data);
        }
    }
}
