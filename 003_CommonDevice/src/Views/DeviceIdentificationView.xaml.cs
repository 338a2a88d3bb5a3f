/*
 * Builds the device identification page from XAML and gives it a DeviceIdentificationViewModel
 * made from the device and container, which becomes its binding context, so the page's bindings
 * and its IPage calls reach the same object.
 */
using CommonDevice.ViewModels;
using Compliance.Interfaces;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace CommonDevice.Views
{
	/// <summary>
	/// Device identification page; Open and Close pass through to its model.
	/// </summary>
	public partial class DeviceIdentificationView : ContentView, IPage
	{
		public DeviceIdentificationViewModel Model { get; set; }

		public DeviceIdentificationView(IDevice device, object container)
		{
			InitializeComponent();
			Model = new DeviceIdentificationViewModel(device, container);
			BindingContext = Model;
		}

		public void Close()
		{
			Model.Close();
		}

		public void Open(IPageContainer pageContainer, object page_data)
		{
			Model.Open(pageContainer, page_data);
		}
	}
}
