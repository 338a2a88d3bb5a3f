/*
 * A Xamarin.Forms view for editing maintenance data that creates one MaintenanceDetail model and
 * hands its sub-models to the named child controls. Open and Close from IPage pass straight to
 * that model, so loading and teardown happen there and not in the view.
 */
using Compliance.Interfaces;
using ComplianceLib.ViewModels.Maintenance;
using Xamarin.Forms;

namespace ComplianceLib.Views.Maintenance
{
    public partial class MaintenanceEdit : ContentView, IPage
    {
        public ViewModels.Maintenance.MaintenanceDetail Model { get; set; }

        public MaintenanceEdit()
        {
            // This must run first, because it creates the named child controls that the following
            // lines assign models to.
            InitializeComponent();
            // Its own model, marked as editing, so Back returns to the detail page.
            Model = new ViewModels.Maintenance.MaintenanceDetail() { Editting = true };
            Sensor1.Model = Model.Sensor1;
            Sensor1.Model = Model.Sensor1;
            Sensor2.Model = Model.Sensor2;
            Sensor3.Model = Model.Sensor3;
            Sensor4.Model = Model.Sensor4;
            Sensor5.Model = Model.Sensor5;
            Sensor6.Model = Model.Sensor6;
            Sensor7.Model = Model.Sensor7;
            Sensor8.Model = Model.Sensor8;
            Pump.Model = Model.Pump;
            PCB.Model = Model.PCB;
            Battery.Model = Model.Battery;
            DeviceSerial.Model = Model.DeviceSerial;
            ServiceDue.Model = Model.ServiceDue;
            DeviceModel.Model = Model.DeviceModel;
            ActivationTime.Model = Model.ActivationTime;
            // Set after the child controls are wired, so bindings on this view resolve against the
            // same model instance.
            BindingContext = Model;
        }
        
        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            // The page data goes unchanged to the model, which fills the shared sub-models the
            // child controls display.
            Model.Open(pageContainer, page_data);                
        }
    }
}
