/*
 * Turns one sensor's service, calibration and configuration data into display strings. Each
 * property reads its source with the shared sensor index and returns an empty string when that
 * source is null, so partial data can still be shown.
 */
using System;

namespace CommonComms
{
    public class SensorHealthData
    {
        ServiceInformation _service;
        CalibrationHealth _calib;
        int _sensor;

        SensorConfig _sensorConfig;

        public SensorHealthData(int sensor, ServiceInformation service, CalibrationHealth calib, SensorConfig sensorConfig)
        {
            _sensor = sensor;
            _calib = calib;
            _service = service;
            _sensorConfig = sensorConfig;
        }

        
        public string PPMHours
        {
            get
            {
                if (_service == null) return "";
                return _service.SensorInformation[_sensor].PPMHours.ToString();
            }
        }

        public string PeakReading
        {
            get {
                if (_service == null || _sensorConfig == null) return "";
                string units;
                // The raw peak goes through SensorConfig.ValueToDouble so that mg scaling applies.
                // The unit text is dropped and only the formatted number is returned.
                double d = _sensorConfig.ValueToDouble(_service.SensorInformation[_sensor].Peak, out units);
                return _sensorConfig.FormatValue(d);
            }
        }

        public string FactoryCalibration
        {
            get
            {
                if (_calib == null) return "";
                // A sensor index past the calibration list gives an empty string instead of
                // throwing.
                if (_sensor >= _calib.Healths.Count) return "";

                return _calib.Healths[_sensor].Factory.ToString();
            }
        }

        public string LastCalibration
        {
            get
            {
                if (_calib == null) return "";
                if (_sensor >= _calib.Healths.Count) return "";

                // Same bounds rule as FactoryCalibration, but this reads the user calibration
                // value.
                return _calib.Healths[_sensor].User.ToString();
            }
        }
        public string SerialNumber
        {
            get {
                if (_sensorConfig == null) return "";
                return _sensorConfig.SerialNumber;
            }
        }

        public string Label
        {
            get
            {
                // The fallback label uses the raw index, not the 1-based number that
                // SensorConfig.Label shows.
                if (_sensorConfig == null) return Language.ResX.AppResources.Sensor + " " + _sensor.ToString();
                if (_sensorConfig.SensorDefinition == null) return Language.ResX.AppResources.Sensor + " " + _sensor.ToString();
                return _sensorConfig.SensorDefinition.Label;
            }
        }
    }
}
