/*
 * Requests a 128-byte snapshot of device identity and status and splits the reply into the
 * individual messages it contains. ProcessResponse walks the data with one offset: each
 * sub-message parses from that position, and the offset then advances by its Length. Because of
 * this, the order of the calls fixes the wire layout. The request carries no payload, and routing
 * over the web channel always omits the PIN.
 */
using ComplianceDebug;
using ComplianceInterfaces;

namespace CommonComms
{
    public class Snapshot0 : CommsMessage
    {
        public Snapshot0()
        {
            Command = 32;
            this.Length = 128;
        }

        public DeviceType DeviceType { get; set; }
        public DeviceID DeviceID { get; set; }
        public SerialNumber SerialNumber { get; set; }
        public Location Location { get; set; }
        public RTC RTC { get; set; }
        public ComplianceStatus Compliance { get; set; }
        public int NumberOfSensors { get; set; }
        public CloudConfiguration Cloud { get; set; }
        public CalBumpState CalBumpState { get; set; }
        public VersionNumbers VersionNumbers { get; set; }
        public HibernateState HibernateState { get; set; }
        public UserID UserID { get; set; }

        public override bool ProcessResponse()
        {

            if (base.ProcessResponse())
            {
                Log.Debug("Tapped Snapshot0");
                // Wire order is device type, ID, serial, clock, compliance, sensor count, cloud,
                // location, cal/bump state, versions, hibernate state and user ID. This differs
                // from the property order, and moving a line shifts every later field.
                int s = 0;

                this.DeviceType = Factory.CreateMessage<DeviceType>(Data, s);
                s += this.DeviceType.Length;

                this.DeviceID = Factory.CreateMessage<DeviceID>(Data, s);
                s += this.DeviceID.Length;

                this.SerialNumber = Factory.CreateMessage<SerialNumber>(Data, s);
                s += this.SerialNumber.Length;

                this.RTC = Factory.CreateMessage<RTC>(Data, s);
                s += this.RTC.Length;

                this.Compliance = Factory.CreateMessage<ComplianceStatus>(Data, s);
                s += this.Compliance.Length;

                // The sensor count is a single raw byte rather than a sub-message, so the offset
                // moves by one.
                this.NumberOfSensors = Data[s];
                s++;

                this.Cloud = Factory.CreateMessage<CloudConfiguration>(Data, s);
                s += this.Cloud.Length;

                this.Location = Factory.CreateMessage<Location>(Data, s);
                s += this.Location.Length;

                this.CalBumpState = Factory.CreateMessage<CalBumpState>(Data, s);
                s += this.CalBumpState.Length;

                this.VersionNumbers = Factory.CreateMessage<VersionNumbers>(Data, s);
                s += this.VersionNumbers.Length;

                this.HibernateState = Factory.CreateMessage<HibernateState>(Data, s);
                s += this.HibernateState.Length;

                this.UserID = Factory.CreateMessage<UserID>(Data, s);
                s += this.UserID.Length;


                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route,bool no_pin = false)
        {
            if (route == CommsChannel.WEB)
            {
                no_pin = true;
            }

            return DoGetBytes(route, null, no_pin);
        }


    }
}
