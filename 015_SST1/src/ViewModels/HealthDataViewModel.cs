/*
 * Exposes read-only health figures for the device as display strings, converting Snapshot1 values
 * into whole days, whole minutes and paired Celsius and Fahrenheit readings. Both messages are
 * fetched once in the constructor, and every string property returns an empty string when
 * Snapshot1 is missing. Data for the first sensor slot is wrapped in a SensorHealthData object.
 */
using CommonDevice;
using CommonComms;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using ComplianceInterfaces;

namespace SST1.ViewModels
{
    public class HealthDataViewModel : BaseViewModel
    {
        IDevice _device;
        Snapshot1 _snapshot1;
        CalibrationHealth _calibHealth;
        private SensorHealthData _sensor1;

        public HealthDataViewModel(IDevice device, object container)
        {
            _device = device;
            _snapshot1 = DeviceIdentification.GetDeviceMessage<Snapshot1>(_device);
            _calibHealth = DeviceIdentification.GetDeviceMessage<CalibrationHealth>(_device);

            // Sensor data is only built when the device has supplied a Snapshot1, matching the
            // null handling of the properties below. Slot 0 is the first sensor.
            if (this._snapshot1 != null)
                this.sensor1 = new SensorHealthData(0, this._snapshot1.ServiceInformation, this._calibHealth, SensorHelper.GetSlotCurrentSensor(_device, 0));

        }
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
        }
        public string DaysOn
        {
            get
            {
                if (_snapshot1 == null)
                    return "";
                // TimeSinceActivation is in seconds; dividing by 86400 gives whole days, so 172800
                // shows as 2 and 86399 shows as 0.
                return (_snapshot1.ServiceInformation.TimeSinceActivation / (60 * 60 * 24)).ToString(); //days
            }
        }
        public string BatteryOn
        {
            get
            {
                if (_snapshot1 == null)
                    return "";
                // Seconds divided by 60 give whole minutes, so 3600 shows as 60; AlarmMinutes uses
                // the same conversion.
                return (_snapshot1.ServiceInformation.BatteryRunTime / 60).ToString();  //minutes
            }
        }
        public string AlarmMinutes
        {
            get
            {
                if (_snapshot1 == null)
                    return "";
                return (_snapshot1.ServiceInformation.TotalAlarmTime / 60).ToString();  //minutes
            }
        }
        public string MinimumTemperature
        {
            get
            {
                if (_snapshot1 == null)
                    return "";
                // Both readings are formatted with one decimal place, so a minimum of 5 and 41
                // reads as 5.0°C followed by 41.0°F.
                return _snapshot1.Temperatures.Min.ToString("F1")+"°C    "+_snapshot1.Temperatures.MinF.ToString("F1")+"°F";
            }
        }
        public string MaximumTemperature
        {
            get
            {
                if (_snapshot1 == null)
                    return "";
                return _snapshot1.Temperatures.Max.ToString("F1") + "°C    " + _snapshot1.Temperatures.MaxF.ToString("F1") + "°F";
            }
        }
 
        /// <summary>
        /// Stays null when no Snapshot1 was available at construction.
        /// </summary>
        public SensorHealthData sensor1
        {
            get { return _sensor1; }
            set
            {
                _sensor1 = value;
            }
        }
        public string BatterySerialNumber
        {
            get
            {
                if (_snapshot1 == null)
                    return "";
                return _snapshot1.ServiceInformation.BatterySerialNumber;
            }
        }
    }
}
