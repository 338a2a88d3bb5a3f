using CommonComms;
using CommonDevice.ViewModels;
using ComplianceInterfaces;
using Xamarin.Forms;

namespace CommonDevice.Views
{
	/// <summary>
	/// One alarm of a sensor, bound to an AlarmSettingViewModel: given by the sensor panel, or
	/// made here for one alarm of a config.
	/// </summary>
	public partial class AlarmSettingView : ContentView
	{
		public AlarmSettingView()
		{
			InitializeComponent();
		}

		public AlarmSettingView(int alarm, int alarm_type, SensorConfig sensorConfig, IDevice device) : this()
		{
			BindingContext = new AlarmSettingViewModel(alarm, alarm_type, sensorConfig, device);
		}
	}
}
