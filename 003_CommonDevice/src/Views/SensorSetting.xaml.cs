using CommonDevice.ViewModels;
using Xamarin.Forms;

namespace CommonDevice.Views
{
	/// <summary>
	/// Panel for one sensor slot, bound to its model.
	/// </summary>
	public partial class SensorSetting : ContentView
	{
		public SensorSetting()
		{
			InitializeComponent();
		}

		public SensorSettingViewModel Model
		{
			get { return BindingContext as SensorSettingViewModel; }
			set { BindingContext = value; }
		}
	}
}
