/*
 * Describes one sensor slot: its location, its number and the sensor definitions that may be
 * fitted there.
 */
using System.Collections.Generic;
using ComplianceInterfaces;

namespace CommonDevice
{
	public class SensorSlot : ISensorSlot
	{
		public string Location { get; set; }
		public int SlotNumber { get; set; }
		public List<ISensorDefinition> OptionalSensors { get; set; }

		public SensorSlot()
		{
			OptionalSensors = new List<ISensorDefinition>();
		}
	}
}
