/*
 * Scan page that creates its own view model, binds to it, and passes the host's open and close
 * calls straight to it.
 */
using System;
using Compliance.Interfaces;
using Xamarin.Forms;

namespace ComplianceLib.Views.Maintenance
{
	public partial class MaintenanceScan : ContentView, IPage
	{
		public ViewModels.Maintenance.MaintenanceScan Model { get; set; }
		public MaintenanceScan()
		{
			InitializeComponent();
			Model = new ViewModels.Maintenance.MaintenanceScan();
			// BindingContext holds this instance, so assigning Model later does not rebind the
			// page.
			BindingContext = Model;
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
