/*
 * Content view for sensor health data; the constructor only loads the layout and leaves the Model
 * property unset.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Compliance.Interfaces;

namespace SST1.Views
{
    public partial class SensorHealthDataView : ContentView
    {
        public CommonComms.SensorHealthData Model { get; set; }

        public SensorHealthDataView ()
        {
			InitializeComponent ();
        }
    }
}
