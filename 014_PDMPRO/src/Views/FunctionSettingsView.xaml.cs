/*
 * Builds a view model from the device and container, makes it the binding context, and forwards
 * page open and close calls to that model.
 */
using System;
using Compliance.Interfaces;
using PDMPRO.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using ComplianceInterfaces;
using Language;

namespace PDMPRO.Views
{
    public partial class FunctionSettingsView : ContentView, IPage
    {
        public FunctionSettingsViewModel Model { get; set; }

        public FunctionSettingsView(IDevice device, Object container)
        {
            InitializeComponent();

            Model = new FunctionSettingsViewModel(device, container);
            // Bindings resolve against the model created here; assigning Model later does not
            // change BindingContext.
            this.BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        /// <summary>
        /// The page container and page data pass unchanged to the model.
        /// </summary>
        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }
    }
}
