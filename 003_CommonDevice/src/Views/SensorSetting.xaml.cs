using System;
using System.Globalization;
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

	/// <summary>
	/// Hands the units picker's choice back to the model, but not the empty selection the picker
	/// makes while its list is rebuilt for a new sensor type.
	/// </summary>
	public class ChosenUnits : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value;

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value ?? Binding.DoNothing;
	}
}
