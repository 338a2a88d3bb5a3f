/*
 * Builds the settings-file page from XAML and binds it to a FileFunctionModel made from the device
 * and container; Model keeps that same object, so the bindings and the Open and Close calls share
 * its state.
 */
using CommonDevice.ViewModels;
using Compliance.Interfaces;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace CommonDevice.Views
{
	/// <summary>
	/// Settings-file page; Open and Close pass through to its model.
	/// </summary>
	public partial class FileFunctionView : ContentView, IPage
	{
		public FileFunctionModel Model { get; set; }

		public FileFunctionView(IDevice device, object container)
		{
			InitializeComponent();
			Model = new FileFunctionModel(device, container);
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
