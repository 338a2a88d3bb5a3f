/*
 * Parses the power status reply. Byte 0 is a bit field decoded by the read-only properties, and
 * byte 1 is stored as BatteryState. After each successful parse, the on-battery flag is posted to
 * the platform brightness service.
 */
using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace USBComms.Comms
{
    public class Battery : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
        public Battery() : base()
        {
            Command = CommandNumber.POWER;
        }
        public byte BatteryStatus { get; set; }
        public byte BatteryState { get; set; }

        /// <summary>
        /// Each flag tests one bit of BatteryStatus: bit 3 means the phone is charging, bit 2 the
        /// battery is charging, bit 1 a battery is present, and bit 0 clear means running on
        /// battery. For example, status 0x06 gives BatteryCharging and BatteryPresent true and
        /// OnBatteryPower true.
        /// </summary>
        public bool SmartPhoneCharging
        {
            get
            {
                return (BatteryStatus & 0x08) == 0x08;
            }
        }

        public bool BatteryCharging
        {
            get
            {
                return (BatteryStatus & 0x04) == 0x04;
            

            }
        }

        public bool OnBatteryPower
        {
            get
            {
                return (BatteryStatus & 0x01) == 0x00;
            }
        }
        public bool BatteryPresent
        {
            get
            {
                //One == battery is present 
                return (BatteryStatus & 0x02) == 0x02;
            }
        }


        public override bool ProcessResponse()
        {
            // Both bytes must be present, so Length must be at least 2.
            if (base.ProcessResponse() && Length > 1)
            {
                BatteryState = Data[1];
                BatteryStatus = Data[0];
                Log.Debug("Read Sensors BatteryStatus: " + BatteryStatus.ToString("X2") + " Level: " + BatteryState);
                // The brightness service is called through MainThread.BeginInvokeOnMainThread. The
                // call is queued and not awaited, so ProcessResponse returns true before the
                // service runs.
                MainThread.BeginInvokeOnMainThread(() => {
                    DependencyService.Get<IBrightnessService>().SetOnBattery(OnBatteryPower); 
                });
                return true;
            }
            return false;
        }
    }
}
