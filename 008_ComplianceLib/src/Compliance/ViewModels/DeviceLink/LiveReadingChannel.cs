/*
 * Holds one displayed live-reading channel: its sensor number, configuration, label, units and
 * formatted value. Each property raises a change notice through SetProperty, so the bound view
 * updates whenever LiveReading writes a new value or unit.
 */
namespace Compliance.ViewModels.DeviceLink
{
    using CommonComms;
    using Xamarin.Forms;

    public class LiveReadingChannel : BaseViewModel
    {
        int _SensorNumber;
        public int SensorNumber
        {
            get { return _SensorNumber; }
            set { SetProperty(ref _SensorNumber, value); }
        }

        SensorConfig _SensorConfig;
        public SensorConfig SensorConfig
        {
            get { return _SensorConfig; }
            set { SetProperty(ref _SensorConfig, value); }
        }

        string _Label;
        public string Label
        {
            get { return _Label; }
            set { SetProperty(ref _Label, value); }
        }

        string _Units;
        public string Units
        {
            get { return _Units; }
            set { SetProperty(ref _Units, value); }
        }

        string _Value;
        public string Value
        {
            get { return _Value; }
            set { SetProperty(ref _Value, value); }
        }
    }
}
