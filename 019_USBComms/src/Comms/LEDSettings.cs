/*
 * Sends the on/off states of the system LED and three bottle LEDs plus a shared brightness level
 * as a five-byte payload. Data is built from the properties only at serialisation time.
 */
using CommonComms;
using ComplianceData;
using ComplianceInterfaces;
using System;
using System.Text;

namespace USBComms.Comms
{
    public class LEDSettings : CommonComms.SendableCommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
        public LEDSettings() : base()
        {
            Command = CommandNumber.BOTTLE_LEDS;
            // Brightness defaults to 127 until a caller changes it or calls AutoSetBrightness.
            Brightness = 127;
        }
        public byte SystemLED { get; set; }
        public byte Bottle1LED { get; set; }
        public byte Bottle2LED { get; set; }
        public byte Bottle3LED { get; set; }

        public byte Brightness { get; set; }

        /// <summary>
        /// Gives 127 when SystemLED is 1 and 90 for any other value. It must be called before the
        /// message is queued, because GetBytes reads Brightness as it stands.
        /// </summary>
        public void AutoSetBrightness()
        {
            if (SystemLED == 1)
                Brightness = 127;
            else
                Brightness = 90;
        }

        public override bool ProcessResponse()
        {
            // A reply needs at least 4 bytes to be accepted. Its contents are not read.
            if (base.ProcessResponse() == true && Length > 3)
            {
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // Payload order is system LED, bottles 1 to 3, then brightness.
                Data = new Byte[5];
                Data[0] = SystemLED;
                Data[1] = Bottle1LED;
                Data[2] = Bottle2LED;
                Data[3] = Bottle3LED;
                Data[4] = Brightness;
            }
            // When not sending, Data is cleared so the base class frames the request without a
            // payload.
            if (!Sending)
                Data = null;
            return base.GetBytes(route, no_pin);
        }
    }
}
