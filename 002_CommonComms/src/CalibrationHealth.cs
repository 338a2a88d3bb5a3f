/*
 * Reads a calibration health summary, command 35. The request carries no payload. Each 8 bytes of
 * the reply become one SensorCalHealth entry holding a factory value and a user value, each 32
 * bits, and each entry is numbered by its position in the reply.
 */
using System;
using System.Collections.Generic;

namespace CommonComms
{
    public class CalibrationHealth : CommsMessage
    {
        public CalibrationHealth()
        {
            Command = 35;
            Healths = new List<SensorCalHealth>();
        }

        public List<SensorCalHealth> Healths { get; private set; }

        public override byte[] GetBytes(ComplianceInterfaces.CommsChannel route, bool no_pin = false)
        {
            return DoGetBytes(route, null, no_pin);
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Healths = new List<SensorCalHealth>();
                // Integer division drops any trailing partial entry. For example, Length 20 gives
                // 2 sensors and the last 4 bytes are ignored, while Length 0 gives an empty list
                // without touching the null Data.
                int n_sensors = Length / 8;
                int index = 0;
                for (int i = 0; i < n_sensors; i++)
                {
                    SensorCalHealth s = new SensorCalHealth();
                    // The sensor number is the entry's position in the reply, starting from 0; it
                    // is not a value read from the data.
                    s.SensorNumber = i;
                    s.Factory = BitConverter.ToUInt32(Data, index); index += 4;
                    s.User = BitConverter.ToUInt32(Data, index); index += 4;
                    Healths.Add(s);
                }
                return true;
            }
            return false;
        }
    }

    public class SensorCalHealth
    {
        public int SensorNumber { get; set; }
        public uint Factory { get; set; }
        public uint User { get; set; }
    }
}
