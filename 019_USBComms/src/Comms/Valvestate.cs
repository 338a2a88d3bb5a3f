/*
 * Builds valve command 48 and keeps two separate pairs of byte masks: the requested inlet and
 * outlet masks, changed by the property setters and CloseAll and sent by GetBytes, and the
 * reported states, filled from the reply by ProcessResponse. Every valve getter, AllClosed,
 * AllInletsClosed and ToString read the reported states, so a value just set is not visible
 * through its getter until a reply reports it. Bit 0 of the inlet mask is fresh air, bits 1 to 4
 * are inlets 1 to 4, and bit 0 of the outlet mask is outlet 1.
 */
using ComplianceInterfaces;
using CommonComms;
namespace USBComms.Comms
{
    public class ValveState : SendableCommsMessage,IEnforcerMessage
    {
        public ValveState() : base()
        {
            Command = 48;
            InletValves = 0;
            OutletValves = 0;
            InletValvesState = 0;
            OutletValvesState = 0;
        }
        public bool AllClosed 
        { 
            get { return OutletValvesState == 0 && InletValvesState == 0; } 
        }
		public bool AllInletsClosed 
	    { 
	   	    get { return InletValvesState == 0; } 
	    }

		public bool FreshAir 
        { 
            get
            {
                return (InletValvesState & 0x1) != 0;
            } 
            set { 
                // Setting ORs the bit into the request mask; clearing ANDs with its complement, so
                // the other valves keep their requested state.
                if (value)  InletValves |= 0x1; 
                else InletValves &= 0xfe; 
            } 
        }
        public bool Inlet1 
        { 
            get
            {
                return (InletValvesState & 0x2) != 0;
            } 
            set { 
                // Example: setting Inlet1 and Inlet2 on an empty mask gives 0x06.
                if (value)  InletValves |= 0x2; 
                else InletValves &= 0xfd; 
            } 
        }
        public bool Inlet2 
        { 
            get
            {
                return (InletValvesState & 0x4) != 0;
            } 
            set { 
                if (value)  InletValves |= 0x4; 
                else InletValves &= 0xfb; 
            } 
        }
        public bool Inlet3 
        { 
            get
            {
                return (InletValvesState & 0x8) != 0;
            } 
            set { 
                if (value)  InletValves |= 0x8; 
                else InletValves &= 0xf7; 
            } 
        }
        public bool Inlet4 
        { 
            get
            {
                return (InletValvesState & 0x10) != 0;
            } 
            set { 
                if (value)  InletValves |= 0x10; 
                else InletValves &= 0xef; 
            } 
        }
        public bool Outlet1 
        { 
            get
            {
                return (OutletValvesState & 0x1) != 0;
            } 
            set { 
                if (value)  OutletValves |= 0x1; 
                else OutletValves &= 0xfe; 
            } 
        }
        /// <summary>
        /// Only the request masks change; the valves close once GetBytes sends them, and the outlet
        /// mask is kept unless including_outlet is true.
        /// </summary>
        public void CloseAll( bool including_outlet )
        {
             InletValves = 0;
            if(including_outlet)
               OutletValves = 0;
        }
        byte InletValves
        {
            get; set;
        }
        byte OutletValves
        {
            get; set;
        }
        byte InletValvesState
        {
            get; set;
        }
        byte OutletValvesState
        {
            get; set;
        }
        public override bool ProcessResponse()
        {
            if(base.ProcessResponse())
            {
                // A reply of one byte or less still returns true but leaves the previous reported
                // states in place.
                if (Length > 1)
                {
                    InletValvesState = Data[0];
                    OutletValvesState = Data[1];
                }
                return true;
            }
            return false;
        }
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                const int DATA_LENGTH = 2;
                const int MSB_INLET_VALVES = 0;
                const int LSB_OUTLET_VALVES = 1;
                Data = new byte[DATA_LENGTH];
                // The payload is two bytes, inlet mask then outlet mask, e.g. fresh air plus
                // Inlet3 with Outlet1 gives 0x09,0x01.
                Data[MSB_INLET_VALVES] = InletValves;
                Data[LSB_OUTLET_VALVES] = OutletValves;
            }
            else
            {
                if (!SendRaw)
                   Data = null; // So we know that we have a Command echo
            }
            return base.GetBytes(route, no_pin);
        }
        public override string ToString( )
        {
			return "Fresh Air:" + FreshAir + " ,Inlet1:" + Inlet1 + " ,Inlet2:" + Inlet2 + " ,Inlet3:" + Inlet3 + " ,Inlet4:"+Inlet4+" ,Outlet1:" + Outlet1+"";
        }
    }
}
