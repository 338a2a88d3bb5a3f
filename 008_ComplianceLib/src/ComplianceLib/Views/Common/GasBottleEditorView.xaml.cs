/*
 * Code-behind for a gas-bottle editor that creates its view model, binds it, and forwards open and
 * close calls. It also drives a popup date picker for the expiry: a tap opens it, OK or Cancel
 * close it and tell the model whether to accept the choice, and the picker's Opened event tells
 * the model when it appears.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using ComplianceLib.ViewModels.Common;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GasBottleEditorView : ContentView, IPage
    {
        public GasBottleEditorViewModel Model { get; set; }

        public GasBottleEditorView()
        {
            this.InitializeComponent();

            this.Model = new GasBottleEditorViewModel();

            this.BindingContext = this.Model;
        }

        public void Close()
        {
            this.Model.Close();
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            this.Model.Open(pageContainer, page_data);
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Only opens the popup; the model is told through datePicker_Opened once the picker
            // reports it has opened.
            datePicker.IsOpen = true;
        }

        private void OKButton_Clicked(object sender, EventArgs e)
        {
            // The popup is closed before the model handles the accepted expiry, and Cancel below
            // follows the same order.
            datePicker.IsOpen = false;
            this.Model.ExpiryOK();
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            datePicker.IsOpen = false;
            this.Model.ExpiryCancel();
        }

        private void datePicker_Opened(object sender, EventArgs e)
        {
            this.Model.ExpiryOpened();
        }

    }
}
