/*
 * Scores SST1 health from the ServiceInformation message held for the device, with a higher number
 * meaning worse health. PCB health is reported as unsupported, but its score method still rates
 * the PCB revision.
 */
using System;
using CommonDevice;
using CommonComms;
using ComplianceInterfaces;

namespace SST1
{
    public class HealthProvider : CommonDevice.HealthProvider
    {
        public HealthProvider() : base()
        {
        }

        public override bool hasPCBHealth
        {
            get
            {
                return false;
            }
        }

        public override int GetMonitorAgeHealth()
        {
            ServiceInformation si = DeviceIdentification.GetDeviceMessage<CommonComms.ServiceInformation>(Device);
            // If the message is missing, first use is taken as now, so the age is zero days and
            // the score is 0.
            DateTime fu = si?.FirstUse ?? DateTime.Now;
            double d = DateTime.Now.Subtract(fu).TotalDays;
            // Years use 365.25 days; for example, 800 days is past 730.5 but not 1095.75, so the
            // result is 1.
            if (d > (365.25 * 4.0)) return 3;
            if (d > (365.25 * 3.0)) return 2;
            if (d > (365.25 * 2.0)) return 1;
            return 0;
        }

        public override int GetBatteryHealth()
        {
            // if we havn't synced ever - return the highest level
            double percent = 100;

            ServiceInformation si = DeviceIdentification.GetDeviceMessage<CommonComms.ServiceInformation>(Device);
            if (si == null)
            {
                // bail out - buggy monitor - no time to work out
                return 10;
            }

            // total monitor life
            double totalTime = DateTime.Now.Subtract(si.FirstUse).TotalSeconds;
            uint monitorActivated = si.TimeSinceActivation;
            uint alarmTime = si.TotalAlarmTime;

            // Fixed budget drained at 0.025 per unit of activation time, 1.2 per unit of alarm
            // time and 0.01 per second otherwise. For example, 20000 and 100 with 60000 idle
            // seconds leaves 280, which is about 18.7 percent and gives 1.
            double batteryLife = 1500.0;
            double activeUsage = monitorActivated * (0.025);
            double activeAlarmUsage = alarmTime * (1.2);
            double inactiveUsage = (totalTime - monitorActivated) * (0.01);

            double remainingLife = batteryLife - activeUsage - activeAlarmUsage - inactiveUsage; 
            // numbers must be greater than zero
            if (remainingLife < 0)
            {
                percent = 0;
            }
            else
                percent = (remainingLife * 100 / batteryLife);

            // Lower remaining percent gives a larger score, checked from the lowest band up.
            if (percent < 10) return 8;
            if (percent < 15) return 4;
            if (percent < 20) return 1;
            return 0;
        }

        public override int GetPCBHealth()
        {
            string healthy = "0";
            // A missing message yields "0", which scores as healthy.
            string pcbRevision = DeviceIdentification.GetDeviceMessage<CommonComms.ServiceInformation>(Device)?.PCBRevision ?? healthy ;

            if (pcbRevision.Equals(healthy)) return 0;
            // early bail out if we havn't synced with the device ever.
            if (String.IsNullOrEmpty(pcbRevision)) return 4;

            int v = 2;

            // Revision "1" scores 4; any other non-empty revision besides "0" scores 2.
            if (pcbRevision == "1")
                v = 4;

            return v;
        }
    }
}
