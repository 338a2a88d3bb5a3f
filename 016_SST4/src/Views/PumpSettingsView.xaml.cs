/*
 * Shows a pump's settings. The constructor builds a view model from the device and container and
 * binds to it, and the IPage Open and Close calls pass straight to that model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ComplianceInterfaces;
using Compliance.Interfaces;

using SST4.ViewModels;

namespace SST4.Views
 {
  public partial class PumpSettingsView : ContentView, IPage
   {
    public PumpSettingsViewModel Model
     { get; set; }

    public PumpSettingsView( IDevice device, object container)
     {
      this.InitializeComponent();

      Model = new PumpSettingsViewModel(device, container);

      BindingContext = Model;
     } // PumpSettingsView

    public void Close()
     {
      // Goes to whatever Model holds at call time, since its setter is public.
      Model.Close();
     } // Close

    public void Open(IPageContainer pageContainer, object page_data)
     {
      Model.Open(pageContainer, page_data);
     } // Open
   } // PumpSettingsView
 } // namespace
