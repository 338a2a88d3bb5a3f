/*
 * Scores a device's condition as penalty points, where 0 means no penalty and the combined score
 * is capped at 10. Each getter reads the device's latest message of a given type and converts one
 * factor (battery, time since bump test, time since calibration, or sensor readings) into points.
 * GetTotalHealth adds these together, and the virtual has* flags decide which optional factors are
 * counted. Device must be assigned before any getter runs.
 */
using CommonComms;
using ComplianceInterfaces;
using System;
using System.Linq;

namespace CommonDevice
{
    public class HealthProvider : IHealthProvider
    {
        public HealthProvider()
        {
        }

        public IDevice Device { get; set; }

        /// <summary>
        /// Virtual so a subclass can change which optional getters GetTotalHealth adds.
        /// </summary>
        public virtual bool hasPumpHealth { get { return false; } }
        public virtual bool hasPCBHealth { get { return true; } }
        public virtual bool hasMonitorAgehealth { get { return true; } }

        public virtual int GetBatteryHealth()
        {
            ServiceInformation serviceInformation = this.Device.GetDeviceMessage<ServiceInformation>();

            if (serviceInformation == null)
                return 0;

            return serviceInformation.BatteryHealth;
        }

        /// <summary>
        /// Points grow with the age of the oldest recorded bump test across every sensor slot, in
        /// 30-day steps up to 5.
        /// </summary>
        public virtual int GetBumpHealth()
        {
            ExpiryConfig expiryConfig = this.Device.GetDeviceMessage<ExpiryConfig>();

            if (expiryConfig == null)
                return 10;

            // An expiry of 0 or under 30 days turns off the bump penalty.
            if (expiryConfig.BumpExpiryDays == 0)
                return 0;

            if (expiryConfig.BumpExpiryDays < 30)
                return 0;

            // Starting at now means that when no slot has a recorded bump, the age is 0 days and
            // the result is 0.
            DateTime dateTime = DateTime.Now;
            for (int i = 0; i < Device.SensorSlots.Count; i++)
            {
                SensorConfig sensorConfig = SensorHelper.GetSlotCurrentSensor(Device, i);

                // uint.MaxValue marks a slot with no recorded bump, so that slot is skipped.
                if (sensorConfig.LastBumpTime != uint.MaxValue)
                {
                    DateTime lastBump = sensorConfig.LastBumpTime.TimeStampToDateTime();
                    if (lastBump < dateTime)
                        dateTime = lastBump;
                }
            }

            double daysSinceBump = DateTime.Now.Subtract(dateTime).TotalDays;

            // For example, an oldest bump 100 days ago passes the > 90 test and returns 3.
            if (daysSinceBump > 150)
                return 5;

            else if (daysSinceBump > 120)
                return 4;

            else if (daysSinceBump > 90)
                return 3;

            else if (daysSinceBump > 60)
                return 2;

            else if (daysSinceBump > 30)
                return 1;

            else
                return 0;
        }

        public virtual int GetCalibrationHealth(bool for_certificate)
        {
            // Certificate scoring ignores calibration age entirely.
            if (for_certificate)
                return 0;

            ExpiryConfig expiryConfig = this.Device.GetDeviceMessage<ExpiryConfig>();

            if (expiryConfig == null)
                return 10;

            if (expiryConfig.CalExpiryDays == 0)
                return 0;

            if (expiryConfig.CalExpiryDays < 30)
                return 0;

            DateTime dateTime = DateTime.Now;


            for (int i = 0; i < Device.SensorSlots.Count; i++)
            {
                SensorConfig sensorConfig = SensorHelper.GetSlotCurrentSensor(Device, i);

                if (sensorConfig.LastCalTime != uint.MaxValue)
                {
                    DateTime lastCall = sensorConfig.LastCalTime.TimeStampToDateTime();
                    if (lastCall < dateTime)
                        dateTime = lastCall;
                }
            }

            double daysSinceBump = DateTime.Now.Subtract(dateTime).TotalDays;

            // Any age from 31 to 120 days gives 2, and the higher tiers add one point each, so an
            // oldest calibration 45 days ago returns 2.
            if (daysSinceBump > 150)
                return 4;

            else if (daysSinceBump > 120)
                return 3;

            else if (daysSinceBump > 90)
                return 2;

            else if (daysSinceBump > 60)
                return 2;

            else if (daysSinceBump > 30)
                return 2;

            else
                return 0;
        }

        public virtual int GetMonitorAgeHealth()
        {
            ServiceInformation serviceInformation = this.Device.GetDeviceMessage<ServiceInformation>();
            // The activation time is read, but the method returns -1 regardless of its value.
            uint? months = serviceInformation?.TimeSinceActivation;

            return -1;
        }

        public virtual int GetPCBHealth()
        {
            return -1;
        }

        public virtual int GetPumpHealth()
        {
            return -1;
        }

        public virtual int GetSensorHealth(int sensor_number)
        {
            // A slot index past the last slot returns -1 before any message is read.
            if (sensor_number >=Device.SensorSlots.Count )
            {
                return -1;
            }

            ServiceInformation serviceInformation = this.Device.GetDeviceMessage<ServiceInformation>();

            if (serviceInformation == null)
                return 10;

            // Finds the entry whose SensorNumber equals the slot index, and scores 10 when no
            // entry matches.
            var sensorresult = serviceInformation.SensorInformation.
                FirstOrDefault((f) => { return f.SensorNumber == sensor_number; });

            if (sensorresult == null)
                return 10;

            return sensorresult.Health;

        }

        /// <summary>
        /// For example, battery 2, bump 3, calibration 2, monitor age -1 and PCB -1 sum to 5 before
        /// any sensor points are added.
        /// </summary>
        public virtual int GetTotalHealth(bool for_certificate = false)
        {
            int result = 0;
            result += this.GetBatteryHealth();
            result += this.GetBumpHealth();
            result += this.GetCalibrationHealth(for_certificate);

            if (hasMonitorAgehealth)
                result += this.GetMonitorAgeHealth();

            if (hasPCBHealth)
                result += this.GetPCBHealth();

            if (hasPumpHealth)
                result += this.GetPumpHealth();

            // Only the sensor loop checks Device for null, and the getters above it read Device
            // directly.
            if (Device != null)
            {
                for (int i = 0; i < Device.SensorSlots.Count; i++)
                {
                    result += this.GetSensorHealth(i);
                }
            }

            // Only the upper bound is clamped, so a negative sum passes through unchanged.
            result = result > 10 ? 10 : result;
            return result;

        }
    }
}
