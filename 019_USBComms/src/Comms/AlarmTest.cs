/*
 * Defines the alarm self-test exchange with the device. StartAlarmTest packs a minimum light level
 * and two frequency windows into a 10-byte payload before the base class frames it. EndAlarmTest
 * unpacks the measured peak frequencies, amplitudes, light pulse count and light extremes from the
 * reply. Both classes set only their command number in the constructor and leave framing and
 * checking to the base GetBytes and ProcessResponse.
 */
using CommonComms;
using ComplianceData;
using ComplianceDebug;
using ComplianceInterfaces;
using System;
using System.Text;

namespace USBComms.Comms
{
    public class StartAlarmTest : CommonComms.SendableCommsMessage, ComplianceInterfaces.IEnforcerMessage,IHasTimeout
    {
        /// <summary>
        /// Default limits are a minimum light of 1000, a first frequency window of 136–204 and a
        /// second window of 4180–4620. Callers can overwrite any of them before queuing, because
        /// GetBytes reads the properties only when the message is serialised.
        /// </summary>
        public StartAlarmTest(): base() 
        {
            Command = CommandNumber.ALARM_TEST;
            Timeout = 1000;
            MinimumLightIntensity = 1000;
            Frequency0_Min = 136;
            Frequency0_Max = 204;
            Frequency1_Min = 4180;
            Frequency1_Max = 4620;

        }
        public ushort MinimumLightIntensity { get; set; }
        public ushort Frequency0_Min { get; set; }
        public ushort Frequency0_Max { get; set; }
        public ushort Frequency1_Min { get; set; }
        public ushort Frequency1_Max { get; set; }
        public int Timeout { get; set; }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The payload is five ushorts of two bytes each, at offsets 0, 2, 4, 6 and 8, in
        /// BitConverter's host byte order. No IsBigEndian swap is applied here.
        /// </summary>
        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[10];
                Length = 10;
                Array.Copy(BitConverter.GetBytes(MinimumLightIntensity), 0, Data, 0, 2);
                Array.Copy(BitConverter.GetBytes(Frequency0_Min), 0, Data, 2, 2);
                Array.Copy(BitConverter.GetBytes(Frequency0_Max), 0, Data, 4, 2);
                Array.Copy(BitConverter.GetBytes(Frequency1_Min), 0, Data, 6, 2);
                Array.Copy(BitConverter.GetBytes(Frequency1_Max), 0, Data, 8, 2);

            }
            // Clearing Data when not sending means the base class builds the frame without a
            // payload.
            if (!Sending)
                Data = null;
            return base.GetBytes(route, no_pin);
        }
    }

    public class EndAlarmTest : CommonComms.CommsMessage, ComplianceInterfaces.IEnforcerMessage
    {
        public EndAlarmTest():base() 
        {
            Command = CommandNumber.ALARM_TEST_END;
        }
        public ushort PeakFrequency0 { get; set; }
        public ushort PeakAmplitude0 { get; set; }
        public ushort PeakFrequency1 { get; set; }
        public ushort PeakAmplitude1 { get; set; }
        public ushort LightPulseCount { get; set; }
        public ushort MinLight { get; set; }
        public ushort MaxLight { get; set; }

        public bool Valid { get; set; }
        public bool BuzzerOK { get; set; }
        public bool VibratorOK { get; set; }

        public bool LightsOK { get;set; }
        /// <summary>
        /// Parsing needs at least 16 bytes. Offsets 10–11 are skipped, and MinLight and MaxLight
        /// come from offsets 12 and 14. BuzzerOK, VibratorOK and LightsOK are reset to false and
        /// are not derived from the readings in this method.
        /// </summary>
        public override bool ProcessResponse()
        {
            Valid = false;
            if (base.ProcessResponse() && Length > 15)
            {
                Valid = true;
                PeakFrequency0 = BitConverter.ToUInt16(Data, 0);
                PeakAmplitude0 = BitConverter.ToUInt16(Data, 2);
                PeakFrequency1 = BitConverter.ToUInt16(Data, 4);
                PeakAmplitude1 = BitConverter.ToUInt16(Data, 6);
                LightPulseCount = BitConverter.ToUInt16(Data, 8);
                MinLight = BitConverter.ToUInt16(Data, 12);
                MaxLight = BitConverter.ToUInt16(Data, 14);

                ComplianceDebug.Log.Debug("EndAlarmTest: Amplitudes: " + PeakAmplitude0 + "," + PeakAmplitude1 + " pulses:" + LightPulseCount);
                BuzzerOK =  false;
                VibratorOK = false;
                LightsOK = false;

                return true;
            }
            return false;
        }


    }
}
