/*
 * Base for messages that either request data or send data to the device. With Sending clear, which
 * is the default, the frame carries the command and no payload, acting as a request. With Sending
 * set, it frames whatever Data holds.
 */
using ComplianceInterfaces;
using System.Xml.Serialization;

namespace CommonComms
{
    public class SendableCommsMessage : CommsMessage
    {
        public SendableCommsMessage() : base()
        {
            Sending = false;
        }

        [XmlIgnore]
        public bool Sending { get; set; }

        /// <summary>
        /// When set, CalControl2, CalibrationData and CloudConfiguration skip packing their fields
        /// and frame Data as it already is.
        /// </summary>
        [XmlIgnore]
        public bool SendRaw { get; set; }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending)
            {
                return base.GetBytes(route, no_pin);
            }
            else
            {
                return DoGetBytes(route, null, no_pin);
            }
        }
    }
}
