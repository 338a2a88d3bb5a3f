/*
 * Shows maintenance details for a device by creating its own view model and giving each named
 * child control the matching part of that model as its binding context. Opening and closing are
 * passed on to the model.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Maintenance
{
	public partial class MaintenanceDetail : ContentView, Compliance.Interfaces.IPage
	{
		public ViewModels.Maintenance.MaintenanceDetail Model { get; set; }

		public MaintenanceDetail()
		{
			InitializeComponent ();

			// The model must exist before the child bindings below, which read its parts; setting
			// Model later does not rebind the children.
			this.Model = new ViewModels.Maintenance.MaintenanceDetail ();

			Sensor1.BindingContext = Model.Sensor1;
			Sensor2.BindingContext = Model.Sensor2;
			Sensor3.BindingContext = Model.Sensor3;
			Sensor4.BindingContext = Model.Sensor4;
			Sensor5.BindingContext = Model.Sensor5;
			Sensor6.BindingContext = Model.Sensor6;
			Sensor7.BindingContext = Model.Sensor7;
			Sensor8.BindingContext = Model.Sensor8;

			Pump.BindingContext = Model.Pump;
			PCB.BindingContext = Model.PCB;
			Battery.BindingContext = Model.Battery;

			DeviceSerial.BindingContext = Model.DeviceSerial;
			ServiceDue.BindingContext = Model.ServiceDue;
			DeviceModel.BindingContext = Model.DeviceModel;
			ActivationTime.BindingContext = Model.ActivationTime;

			DeviceSpecific.BindingContext = Model.DeviceSpecific;

			this.BindingContext = Model;
		}

		public void Open(IPageContainer pageContainer, object page_data)
		{
			// page_data is ignored; the model gets the container and the Stack of the
			// DeviceSpecific child.
			this.Model.Open (pageContainer, DeviceSpecific.Stack);
		}

		public void Close()
		{
			this.Model.Close ();
		}
	}
}
