/*
 * Creates a SelectCalSteps view model, binds the XAML to it, and forwards the container's Open and
 * Close calls to whatever instance Model holds at the time of the call.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels;
using ComplianceLib.ViewModels.CalAndBump;
using System;
using Xamarin.Forms;
using Compliance.ViewModels;

namespace ComplianceLib.Views.CalAndBump
{
    public partial class SelectCalSteps : Xamarin.Forms.ContentView, IPage
    {
        /// <summary>
        /// This is a public field rather than a property. The constructor replaces the
        /// initializer's instance, and the XAML binds to that replacement. Reassigning the field
        /// afterwards does not rebind.
        /// </summary>
        public ViewModels.CalAndBump.SelectCalSteps Model = new ViewModels.CalAndBump.SelectCalSteps();
        public SelectCalSteps()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.SelectCalSteps();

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
