/*
 * A numbered, located sensor position and the sensors it can hold.
 */
using System.Collections.Generic;

namespace ComplianceInterfaces
{
    public interface ISensorSlot
    {
        string Location { get; set; }
        int SlotNumber { get; set; }

        List<ISensorDefinition> OptionalSensors { get; set; }
    }
}
