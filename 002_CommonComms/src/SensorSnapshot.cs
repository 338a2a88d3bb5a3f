/*
 * Handles one pair of sensor configurations, both as a device message and as a saveable XML
 * setting. A device reply is split into two SensorConfig records. An XML load is followed by
 * ResolveSensorDefinitions against a device. CreateDefault builds the pair locally from a sensor
 * number. The request sent to the device carries only the pair index, so SensorPair must be set
 * before GetBytes.
 */
using System;
using ComplianceInterfaces;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using ComplianceDebug;
using System.IO;

namespace CommonComms
{
    public class SensorSnapshot : CommsMessage, ISaveableSetting
    {
        public SensorSnapshot()
        {
            Command = 0x22;
            Length = 128;
        }

        public void CreateDefault(IDevice device, object data)
        {
            // data must box an int sensor number, and the pair index is that number halved: sensor
            // 5 gives pair 2, which covers sensors 4 and 5.
            int sensor = (int) data;
            SensorPair = (byte) (sensor / 2);

            Sensor0 = new SensorConfig();
            Sensor0.CreateDefault(device, SensorPair * 2);
            Sensor1 = new SensorConfig();
            Sensor1.CreateDefault(device, SensorPair * 2 + 1);

        }

        /// <summary>
        /// Names the XML element per pair, for example "SensorSnapshot-2", and is kept out of the
        /// serialized fields.
        /// </summary>
        [XmlIgnore]
        public virtual string ElementName => "SensorSnapshot-" + SensorPair.ToString();

        public byte SensorPair { get; set; }

        public override byte[] GetBytes(CommsChannel route, bool no_pin=false)
        {
            byte[] data = new byte[1];
            data[0] = SensorPair;

            return DoGetBytes(route, data, no_pin);
        }

        /// <summary>
        /// Looks up each sensor's definition by its SensorType among the optional sensors of its
        /// slot. A match also resolves the gas and clears pending changes, so loading is not
        /// reported as an edit. An unknown type is logged and reset to 0. Both that case and an
        /// out-of-range slot fall back to the first optional sensor of slot 0.
        /// </summary>
        public void ResolveSensorDefinitions(IDevice device)
        {
            if (Sensor0.SensorNumber < device.SensorSlots.Count)
            {
                Sensor0.SensorDefinition = device.SensorSlots[Sensor0.SensorNumber].OptionalSensors.FirstOrDefault(f => f.ID == Sensor0.SensorType);
                if (Sensor0.SensorDefinition == null)
                {
                    Log.Debug($"Invalid sensor {Sensor0.SensorType} in slot {Sensor0.SensorNumber}");
                    Sensor0.SensorType = 0;
                    Sensor0.SensorDefinition = device.SensorSlots[0].OptionalSensors[0];
                }
                else
                {
                    Sensor0.ResolveGas();
                    Sensor0.ClearChanges();
                }
            }
            else
            {
                // When the slot number is past the device's slots, the type is left as it was and
                // only the definition falls back.
                Sensor0.SensorDefinition = device.SensorSlots[0].OptionalSensors[0];
            }

            if (Sensor1.SensorNumber < device.SensorSlots.Count)
            {
                Sensor1.SensorDefinition = device.SensorSlots[Sensor1.SensorNumber].OptionalSensors.FirstOrDefault(f => f.ID == Sensor1.SensorType);
                if (Sensor1.SensorDefinition == null)
                {
                    Log.Debug($"Invalid sensor {Sensor1.SensorType} in slot {Sensor1.SensorNumber}");
                    Sensor1.SensorType = 0;
                    Sensor1.SensorDefinition = device.SensorSlots[0].OptionalSensors[0];
                }
                else
                {
                    Sensor1.ResolveGas();
                    Sensor1.ClearChanges();
                }
            }
            else
            {
                Sensor1.SensorDefinition = device.SensorSlots[0].OptionalSensors[0];
            }
        }

        public SensorConfig Sensor0 { get; set; }
        public SensorConfig Sensor1 { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {

                // The reply data holds two SensorConfig records back to back, and the second
                // starts where the first one's Length ends.
                int s = 0;
                Sensor0 = Factory.CreateMessage<SensorConfig>(Data, s);
                s += Sensor0.Length;
                Sensor1 = Factory.CreateMessage<SensorConfig>(Data, s);

                return true;
            }
            return false;
        }

        public void Save(XmlWriter xml)
        {
            xml.WriteRaw(SerializeToString());
            Log.Debug("Writing alarms");
            Sensor0.DebugAlarms();
            Sensor1.DebugAlarms();               
        }


        /// <summary>
        /// After deserializing, the definitions are matched against the given device before the
        /// alarms are logged.
        /// </summary>
        public static SensorSnapshot LoadMessage(string content,IDevice device)
        {
            using (TextReader textReader = new StringReader(content))
            {
                var xmlSerializer = new XmlSerializer(typeof(SensorSnapshot));
                SensorSnapshot result = (SensorSnapshot)xmlSerializer.Deserialize(textReader);

                result.ResolveSensorDefinitions(device);
                Log.Debug("Read alarms");
                result.Sensor0.DebugAlarms();
                result.Sensor1.DebugAlarms();               

                return result;
            }
        }
    }
}
