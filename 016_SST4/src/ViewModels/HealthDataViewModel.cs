/*
 * Presents read-only health figures for the device as display strings. The constructor fetches the
 * snapshot, calibration health and pump health messages once. When the snapshot exists, it also
 * builds one SensorHealthData for each slot from 0 to 3, combining the service information, the
 * calibration health and that slot's current sensor config. The string properties format these
 * stored values on each read and return an empty string when their source message is missing. Pump
 * values are also blank when the device reports no pump.
 */
using Compliance.Interfaces;
using CommonDevice;
using CommonDevice.ViewModels;
using Compliance.ViewModels;
using ComplianceInterfaces;
using CommonComms;
using SST4.Comms;

namespace SST4.ViewModels
{
    public class HealthDataViewModel : BaseViewModel
    {
        #region Constructors
        public HealthDataViewModel(IDevice device, object container)
        {
            _device = device;

            // Fetched once here. The properties below use these stored references and never fetch
            // them again.
            _snapshot1 = DeviceIdentification.GetDeviceMessage<Snapshot1>(_device);

            _calibHealth = DeviceIdentification.GetDeviceMessage<CalibrationHealth>(_device);

            _pumpHealth = DeviceIdentification.GetDeviceMessage<PumpHealth>(_device);



            // Sensor objects are only built when _snapshot1 is available, matching the properties
            // below that allow for it being null.
            if (_snapshot1 == null) return;

            sensor1 = new SensorHealthData(0, _snapshot1.ServiceInformation, _calibHealth, SensorHelper.GetSlotCurrentSensor(_device, 0));
            sensor2 = new SensorHealthData(1, _snapshot1.ServiceInformation, _calibHealth, SensorHelper.GetSlotCurrentSensor(_device, 1));
            sensor3 = new SensorHealthData(2, _snapshot1.ServiceInformation, _calibHealth, SensorHelper.GetSlotCurrentSensor(_device, 2));
            sensor4 = new SensorHealthData(3, _snapshot1.ServiceInformation, _calibHealth, SensorHelper.GetSlotCurrentSensor(_device, 3));

        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {

            base.Open(pageContainer, page_data);

        }
        #endregion

        #region Device

        IDevice _device;

        Snapshot1 _snapshot1;
        CalibrationHealth _calibHealth;
        PumpHealth _pumpHealth;
        #endregion

        #region Data Values
        public string DaysOn
        {
            get
            {
                if (_snapshot1 == null) return "";

                // For example, a TimeSinceActivation of 172800 divided by 86400 displays as "2".
                return (_snapshot1.ServiceInformation.TimeSinceActivation/86400).ToString();
            }
        }

        public string BatteryOn
        {
            get
            {
                if (_snapshot1 == null) return "";

                // The run time is divided by 60 before display, so 120 shows as "2".
                return (_snapshot1.ServiceInformation.BatteryRunTime / 60).ToString();
            }
        }

        public string AlarmMinutes
        {
            get
            {
                if (_snapshot1 == null) return "";

                return (_snapshot1.ServiceInformation.TotalAlarmTime / 60).ToString();
            }
        }

        public string MinimumTemperature
        {
            get
            {
                if (_snapshot1 == null) return "";

                // F1 gives one decimal in the current culture. A Min of 21.4 and a MinF of 70.52
                // display as "21.4°C    70.5°F".
                return _snapshot1.Temperatures.Min.ToString("F1") + "°C    " + _snapshot1.Temperatures.MinF.ToString("F1") + "°F";
            }
        }

        public string MaximumTemperature
        {
            get
            {
                if (_snapshot1 == null) return "";

                return _snapshot1.Temperatures.Max.ToString("F1") + "°C    " + _snapshot1.Temperatures.MaxF.ToString("F1") + "°F";
            }
        }




        /// <summary>
        /// Stays null for all four sensors when the snapshot was missing at construction.
        /// </summary>
        public SensorHealthData sensor1 { get; set; } 

        public SensorHealthData sensor2 { get; set; } 

        public SensorHealthData sensor3 { get; set; } 

        public SensorHealthData sensor4 { get; set; } 


        public bool ShowPump
        {
            get
            {
                // Guards against a null device, which lets PumpFlow and PumpCurrent call this
                // before they check _pumpHealth.
                if (_device == null) return false;

                return _device.hasPump;
            }
        }



        public string PumpFlow
        {
            get
            {
                if (!ShowPump) return "";

                if (_pumpHealth == null) return "";

                
                // Formatted with one decimal, so a flow of 1.25 displays as "1.2" or "1.3"
                // depending on how the value is stored.
                return _pumpHealth.PumpFlow.ToString("F1");
            }
        }

        public string PumpCurrent
        {
            get
            {
                if (!ShowPump) return "";

                if (_pumpHealth == null) return "";

                return _pumpHealth.PumpCurrent.ToString("F1");
            }
        }



        #endregion
    }
}
