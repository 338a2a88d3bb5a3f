/*
 * Holds a sensor health record for display; the constructor only loads the layout, so Model stays
 * null until assigned.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SST4.ViewModels;

using CommonComms;

namespace SST4.Views
 {
  public partial class SensorHealthDataView : ContentView
   {
    public SensorHealthData Model
     { get; set; }

    public SensorHealthDataView()
     {
      this.InitializeComponent();
     } // SensorHealthDataView
   } // SensorHealthDataView
 } // Views
