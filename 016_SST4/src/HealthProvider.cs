/*
 * Computes SST4 health scores for monitor age, battery, PCB and pump, mapping the device's
 * ServiceInformation values to small integers by thresholds. It reads the Device held by the base
 * provider, and the ServiceInformation-based methods fall back to a default when that message is
 * absent.
 */
using CommonComms;
using CommonDevice;
using ComplianceDebug;
using ComplianceInterfaces;
using Language.ResX;
using System;

namespace SST4
{
    public class HealthProvider : CommonDevice.HealthProvider
    {
        public HealthProvider() : base()
        {
        }

        public override Boolean hasPumpHealth
        {
            get
            {
                if (Device == null)
                    return false;
                else
                    return Device.hasPump;
            }
        }

        public override int GetMonitorAgeHealth()
        {
            DateTime fu = DeviceIdentification.GetDeviceMessage<ServiceInformation>(Device)?.FirstUse ?? DateTime.Now;
            Double PastDays = DateTime.Now.Subtract(fu).TotalDays;
            // 1461 and 1095.75 days are 4 and 3 times 365.25; with no FirstUse the age is zero
            // days and scores 0, while 1200 days scores 1.
            if (PastDays > 1461)
                return 2;
            else if (PastDays > 1095.75)
                return 1;
            else
                return 0;
        }

        public override int GetBatteryHealth()
        {
            // BatteryHealth is scaled by 10 before the checks, so a reading of 66 gives 660 and
            // scores 2; a missing message gives 0 and scores 0.
            Int32 BattVal = 10 * (DeviceIdentification.GetDeviceMessage<ServiceInformation>(Device)?.BatteryHealth ?? 0);
            if (BattVal > 700)
                return 6;
            if (BattVal > 650)
                return 2;
            if (BattVal > 600)
                return 1;
            return 0;
        }

        public override int GetPCBHealth()
        {
            // Every model case sets the same default "0", so a missing PCBRevision and a reported
            // "0" both score 0, while an empty revision scores 4.
            String def = "0";
            switch (Device.DeviceModel)
            {
                case (int)SST4.Device.SST4Models.None:
                    def = "0";
                    break;
                case (int)SST4.Device.SST4Models.Micro:
                    def = "0";
                    break;
                case (int)SST4.Device.SST4Models.Mini:
                    def = "0";
                    break;
                case (int)SST4.Device.SST4Models.Pump:
                    def = "0";
                    break;
            }

            String PCBRev = DeviceIdentification.GetDeviceMessage<ServiceInformation>(Device)?.PCBRevision ?? def;
            if (PCBRev.Equals(def))
                return 0;
            else if (String.IsNullOrEmpty(PCBRev))
                return 4;

            // Any other revision scores 2, except revision "1" on the None model, which scores 4.
            Int32 index = 2;
            switch (Device.DeviceModel)
            {
                case (int)SST4.Device.SST4Models.None:
                    if (PCBRev == "1") //smaller than current version
                        index = 4;
                    break;
                case (int)SST4.Device.SST4Models.Micro:
                    break;
                case (int)SST4.Device.SST4Models.Mini:
                    break;
                case (int)SST4.Device.SST4Models.Pump:
                    break;

            }
            return index;
        }

        public override int GetPumpHealth()
        {
            // Devices with a pump score 0 here; others defer to the base provider.
            if (hasPumpHealth)
                return 0;
            else
                return base.GetPumpHealth();
        }
    }
}
