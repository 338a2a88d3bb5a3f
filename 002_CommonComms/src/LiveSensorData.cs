/*
 * Parses a command 0x0D reply into a list of SensorData records, each read from a fixed 9-byte
 * block; SensorData just holds the decoded fields.
 */
using System;
using System.Collections.Generic;

namespace CommonComms
{
	public class LiveSensorData : CommsMessage
	{
		public LiveSensorData () : base()
		{
			Command = 0x0D;

			Length = 0;
		}

		public List<SensorData> Sensors {get;set;}

		public override bool ProcessResponse ()
		{
			if (base.ProcessResponse()) 
			{
				Sensors = new List<SensorData> ();

				int index = 0;

				// Length/9 uses integer division, so trailing bytes short of a full record are
				// ignored; for example, Length 20 gives two records at offsets 0 and 9. Each block
				// holds number, alarm state, a 16-bit value, a 32-bit raw value and the latch
				// state.
				for (int i = 0; i < (Length/9); i++)
				{
					SensorData data = new SensorData ();

					data.SensorNumber = (int)Data [index++];
					data.AlarmState = Data [index++];
					data.Value = BitConverter.ToUInt16 (Data, index);
					index += 2;
					data.RawValue = BitConverter.ToUInt32 (Data, index);
					index += 4;
					data.LatchAlarmState = Data [index++];

					Sensors.Add (data);
				}

				return(true);
			}
			else
			{
				return(false);
			}
		}
	}


	public class SensorData
	{
		public int SensorNumber {get;set;}
		public byte AlarmState {get;set;}
		public ushort Value {get;set;}
		public uint RawValue {get;set;}
		public byte LatchAlarmState {get;set;}
	}
}
