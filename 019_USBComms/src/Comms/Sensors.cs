/*
 * Parses two status replies. Sensors reads the lid bit, a light byte and a 16-bit microphone value
 * that respects device byte order. SystemState stores three raw bytes: power, availability and
 * faults.
 */
using System;
using System.Buffers.Binary;

using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace USBComms.Comms
{
    public class Sensors : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
		public Sensors() : base()
		{
			Command = CommandNumber.SENSORS;
		}
	
		public bool Lid { get; set; }
		public UInt16 Mic { get; set; }
		public byte Light { get; set; }

        /// <summary>
        /// Returns true if parsing the message succeeded.
        /// </summary>
        public override bool ProcessResponse()
		{
			// At least 4 bytes are required: lid, light, and the two microphone bytes at offsets
			// 2–3.
			if (base.ProcessResponse() && Length > 3)
			{
                Lid = (Data[0] & 1) == 1;
                Light = Data[1];
                if (Communicator.Instance.IsBigEndian)
                    Mic = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt16(Data, 2));
                else
                    Mic = BitConverter.ToUInt16(Data, 2);
                        return true;
			}
			return false;
		}
		
	}

	// Power, availability and fault state of the unit
	public class SystemState : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
	{
		public SystemState() : base()
		{
			Command = CommandNumber.GETSYSTEMSTATE;
		}

		public byte Power { get; set; }
		public byte Availability { get; set; }
		public byte Faults { get; set; }

		/// <summary>
		/// Parses message.
		/// Returns true on success.
		/// </summary>
		public override bool ProcessResponse()
		{
			if (base.ProcessResponse())
			{
				// A reply shorter than three bytes still returns true but leaves Power,
				// Availability and Faults at their previous values.
				if (Length > 2)
				{
					Power = Data[0];
					Availability = Data[1];
					Faults = Data[2];
					return true;
				}
				return true;
			}
			return false;
		}
	}
}
