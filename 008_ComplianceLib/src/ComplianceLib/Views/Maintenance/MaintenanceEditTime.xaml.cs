/*
 * Setting Model makes it the BindingContext, so the XAML's DueDate and DueDateAsString bindings
 * act on that ServiceDue. Tapping the label opens the picker, and its Opened, OK and Cancel events
 * call that model's Expiry methods.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Language.ResX;
using ComplianceLib.ViewModels.Maintenance;
using Syncfusion.XForms.Pickers;

namespace ComplianceLib.Views.Maintenance
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MaintenanceEditTime : ContentView
    {
        private ServiceDue _model;

        public MaintenanceEditTime()
        {
            InitializeComponent();
        }
        public ServiceDue Model
        {
            get { return _model; }
            set
            {
                _model = value;
                // The handlers below dereference Model, so it must be set before the picker is
                // opened.
                BindingContext = Model;
            }
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            datePicker.IsOpen = true;
        }

        private void OKButton_Clicked(object sender, EventArgs e)
        {
            datePicker.IsOpen = false;
            // The dialog is closed before the model is told, whatever ExpiryOK does.
            Model.ExpiryOK();
        }

        private void CancelButton_Clicked(object sender, EventArgs e)
        {
            datePicker.IsOpen = false;
            Model.ExpiryCancel();
        }

        private void datePicker_Opened(object sender, EventArgs e)
        {
            Model.ExpiryOpened();
        }
    }
}
