/*
 * Finds a sensor's current configuration from the device's messages. Sensors are reported in
 * pairs, so the first matching SensorSnapshot is used, or null is returned if there is none.
 */
using CommonComms;
using ComplianceInterfaces;

namespace CommonDevice
{
	public class SensorHelper
	{
		public SensorHelper()
		{
		}

		public static SensorConfig GetSlotCurrentSensor(IDevice device, int sensor_number)
			 {
			// For example, sensor 3 is in pair 1 and is that pair's Sensor1.
			int pair = sensor_number/2;
			foreach (ICommsMessage msg in device.Messages)
			{
				if (msg is SensorSnapshot)
				{
					if ((msg as SensorSnapshot).SensorPair == pair)
					{
						if (sensor_number % 2 == 0)
						{
							return (msg as SensorSnapshot).Sensor0;
						}
						else
						{
							return (msg as SensorSnapshot).Sensor1;
						}
					}
				}
			}
			return null;
		}
	}
}
