/*
 * Decodes the bottle pressure reply as a series of three-byte records. Each record holds a gauge
 * type byte followed by a 16-bit raw pressure. Every record adds one entry at the same index to
 * each of five parallel lists: raw pressure, gauge type, PSI, valid flag and connected flag. All
 * lists are replaced on each successful parse, so readers holding an old list reference keep the
 * previous values.
 */
using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace USBComms.Comms
{
    public class GasPressures : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
        public GasPressures() : base()
        {
            Command = CommandNumber.GET_BOTTLEPRESSURES;
            GaugeTypes = new List<ushort>();
            Pressures = new List<ushort>();
            PressuresPSI = new List<double>();
            PressureValid = new List<bool>();
            PressureConnected = new List<bool>();
            NumberBottles = 0;
        }
        public int NumberBottles { get; set; }
        public List<ushort> Pressures { get; private set; }
        public List<ushort> GaugeTypes { get; private set; }
        public List<double> PressuresPSI{ get; private set; }
        public List<bool> PressureValid { get; private set; }
        public List<bool> PressureConnected { get; private set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Pressures = new List<ushort>();
                GaugeTypes = new List<ushort>();
                PressuresPSI = new List<double>();
                PressureValid = new List<bool>();
                PressureConnected = new List<bool>();
                // Integer division drops a trailing partial record. A Length of 8 gives 2 bottles,
                // and a Length of 0 leaves every list empty.
                NumberBottles = Length/3;

                Log.Debug("Read GasPressures Number of Bottles: " + NumberBottles);
                for (int bot_no = 0; bot_no < NumberBottles; bot_no++)
                {
                    var gauge_type = Data[bot_no * 3];
                    GaugeTypes.Add(gauge_type);

                    // The raw pressure occupies record bytes 1–2. It is byte-swapped when the
                    // device is big-endian.
                    ushort pressure;
                    if (Communicator.Instance.IsBigEndian)
                        pressure = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt16(Data, (bot_no * 3) + 1));
                    else
                        pressure = BitConverter.ToUInt16(Data, (bot_no * 3) + 1);
                    Pressures.Add(pressure);

                    bool valid = false;
                    double psi = 0;
                    bool bottleConnected = true;

                    // A gauge type of 255 together with a raw value of 0xFFFF is the only case
                    // that marks a bottle as not connected. That bottle is reported as invalid
                    // with 0 PSI.
                    if (gauge_type == 255 && pressure == 0xFFFF)
                    {
                        // No gauge
                        bottleConnected = false;
                        valid = false;
                    } else
                    {
                        // Raw values below 0x165 (357) are invalid and keep psi at 0. Values from
                        // 357 to 375 are valid but clamp to 0 PSI.
                        if (pressure < 0x165)
                        {
                            valid = false;
                        }
                        else
                        {
                            if (pressure < 0x178)
                            {
                                psi = 0;
                            }
                            else
                            {
                                // Each 94 counts above 376 equals 12.5 bar, converted to PSI with
                                // 14.5037738 PSI per bar. For example, raw 470 gives (470−376)/94
                                // × 12.5 × 14.5037738 ≈ 181.3 PSI.
                                psi = (pressure - 376d) / 94d * 12.5 * 14.5037738;
                            }
                            valid = true;
                        }
                    }

                    Log.Debug("Bottles: " + bot_no + ": gauge: " + gauge_type + ",connected: " + bottleConnected + ",psi:" + psi + ",valid?:" + valid + ",raw: " + pressure);

                    PressureValid.Add(valid);
                    PressuresPSI.Add(psi);
                    PressureConnected.Add(bottleConnected);
                }
                return true;
            }
            return false;
        }
    }
}
