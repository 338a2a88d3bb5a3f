/*
 * Scores device health from the ServiceInformation message for Device, and each score falls back
 * to 0 when that message is absent.
 */
using System;
using CommonDevice;
using CommonComms;

namespace PDMPRO
{
    public class HealthProvider : CommonDevice.HealthProvider
    {
        public HealthProvider()
        {

        }

        /// <summary>
        /// The thresholds are 2, 3 and 4 years of 365.25 days. For example, a first use 800 days
        /// ago exceeds 730.5 but not 1095.75, which gives 1.
        /// </summary>
        public override int GetMonitorAgeHealth()
        {
            DateTime Firstuse = CommonDevice.DeviceIdentification.GetDeviceMessage<ServiceInformation>(Device)?.FirstUse ?? DateTime.Now;
            double daysdiff = DateTime.Now.Subtract(Firstuse).TotalDays;
            if (daysdiff > 1461.0)
            {
                return 3;
            }
            else if (daysdiff > 1095.75)
            {
                return 2;
            }
            else if (daysdiff > 730.50)
            {
                return 1;
            }
            return 0;
        }

        public override int GetBatteryHealth()
        {

            // BatteryHealth is multiplied by 10 before the comparisons. For example, 68 becomes
            // 680, which is above 650 but not above 700, giving 2.
            int batcount = 10 * (CommonDevice.DeviceIdentification.GetDeviceMessage<ServiceInformation>(Device)?.BatteryHealth ?? 0);
            if (batcount > 700)
            {
                return 6;
            }
            else if (batcount > 650)
            {
                return 2;
            }
            else if (batcount > 600)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// A missing message or a null revision gives "0" and scores 0, as does a revision of
        /// exactly "0". An empty revision scores 4. Otherwise a first character below '2' scores 4,
        /// so "1B" gives 4 and "3A" gives 2.
        /// </summary>
        public override int GetPCBHealth()
        {
            string PCBValue = "0";
            string PCBrev = CommonDevice.DeviceIdentification.GetDeviceMessage<ServiceInformation>(Device)?.PCBRevision ?? PCBValue;

            if (PCBrev.Equals(PCBValue)) 
			{ 
			    return 0;
			} 
			else if (String.IsNullOrEmpty(PCBrev))
			{ 
			    return 4;
			}
			else 
			{ 
				int Value = 2;
				if (PCBrev[0] < '2') 
				{ 
				    Value = 4;
				}
				return Value;
			}
        }
    }
}
