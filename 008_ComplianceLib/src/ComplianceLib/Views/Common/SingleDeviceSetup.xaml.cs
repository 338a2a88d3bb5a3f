/*
 * Hosts the setup layout as an IPage bound to a view model created in the constructor; Open and
 * Close pass through to it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Compliance.Interfaces;

namespace ComplianceLib.Views.Common
{
    public partial class SingleDeviceSetup : ContentView, IPage
    {
        /// <summary>
        /// Its view model comes from the Compliance namespace rather than ComplianceLib.
        /// </summary>
        public Compliance.ViewModels.Common.SingleDeviceSetupModel Model { get; set; }

        public SingleDeviceSetup()
        {
            InitializeComponent();
            Model = new Compliance.ViewModels.Common.SingleDeviceSetupModel();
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
