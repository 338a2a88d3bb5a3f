/*
 * Builds one SensorSetting view per device sensor slot, stacked vertically. It forwards the page
 * Open and Close calls to any child views that implement IPage.
 */
using Xamarin.Forms;

using Compliance.Interfaces;
using ComplianceInterfaces;
using ComplianceData;
using CommonDevice.ViewModels;

namespace CommonDevice.Views
{
  public partial class SensorsSetting : ContentView, IPage
  {
	  public SensorsSetting(IDevice device)
	  {
		  // This has to run first, because it creates stckLayout, which CreateContent fills.
		  InitializeComponent();
		  CreateContent(device);
	  }

	  public void Close()
	  {
		  // Children that do not implement IPage are skipped.
		  foreach (View v in stckLayout.Children)
		  {
			  if (v is IPage)
			  {
				  (v as IPage).Close();
			  }
		  }
	  }

	  public void Open(IPageContainer pageContainer, object page_data)
	  {
		  foreach (View v in stckLayout.Children)
		  {
			  if (v is IPage)
			  {
				  (v as IPage).Open(pageContainer, page_data);
			  }
		  }
	  }

	  private void CreateContent(IDevice device)
	  {
		  // The layout is cleared first, so repeated calls do not add duplicate rows.
		  stckLayout.Children.Clear();

		  for (int i = 0; i < device.SensorSlots.Count; i++)
		  {
			  SensorSetting sensorsSetting = new SensorSetting();
			  // Each row gets its own view model, which is bound to that slot and to the device.
			  sensorsSetting.Model = new SensorSettingViewModel(device.SensorSlots[i], device);
			  sensorsSetting.VerticalOptions = LayoutOptions.Start;
			  sensorsSetting.HorizontalOptions = LayoutOptions.FillAndExpand;
			  stckLayout.Children.Add(sensorsSetting);
		  }
	  }
  }
}
