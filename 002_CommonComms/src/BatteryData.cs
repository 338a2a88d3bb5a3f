/*
 * Decodes the reply to command 0x2b into voltage, capacity and signed current, read as three
 * consecutive 16-bit values from the start of Data once the base response check succeeds.
 */
using System;

namespace CommonComms
{
	public class BatteryData : CommsMessage
	{
		public BatteryData () : base()
		{
			Command = 0x2b;

			Length = 0;
		}

		public UInt16 Voltage { get; set; }

		public UInt16 Capacity { get; set; }

		public Int16 Current { get; set; }


		public override bool ProcessResponse ()
		{
			if (base.ProcessResponse ()) 
			{
				int index = 0;

				Voltage = BitConverter.ToUInt16 (Data, index);
				index += 2;

				Capacity = BitConverter.ToUInt16 (Data, index);
				index += 2;

				Current = BitConverter.ToInt16 (Data, index);

				return(true);
			}
			else
			{
				return(false);
			}
		}
	}
}
