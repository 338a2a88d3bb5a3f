/*
 * Requests the second snapshot and splits its reply into a sensor count byte, a ServiceInformation
 * record and the 8-byte Temperatures block.
 */
using ComplianceDebug;
using ComplianceInterfaces;

namespace CommonComms
{
    public class Snapshot1 : CommsMessage
    {

        public Snapshot1()
        {
            Command = 33;
        }

        public int NumberSensors { get; set; }
        public ServiceInformation ServiceInformation { get; set; }
        public Temperatures Temperatures { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Log.Debug("Tapped Snapshot1");

                NumberSensors = Data[0];
                int s = 1;

                // Gives the service record everything between the count byte and the 8 temperature
                // bytes. A 69-byte reply gives it 60 bytes, which is two sensor blocks.
                int svlen = Length - 9;

                this.ServiceInformation = Factory.CreateMessage<ServiceInformation>(Data, s, svlen);
                s += this.ServiceInformation.Length;

                this.Temperatures = Factory.CreateMessage<Temperatures>(Data, s);
                s += this.Temperatures.Length;

                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route,bool no_pin = false)
        {
            return DoGetBytes(route, null, no_pin);
        }
    }
}
