using Xamarin.Forms;

namespace CommonDevice.Views
{
	/// <summary>
	/// Numeric editor for a sensor-scaled value; its binding context is an EditValueModel.
	/// </summary>
	public partial class EditValue : ContentView
	{
		public EditValue()
		{
			InitializeComponent();
		}
	}
}
