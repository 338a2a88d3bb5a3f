/*
 * Data holders for a calibration result. CalResultInfo holds the checks done, who carried them
 * out, the certificate and a list of CalResultSensor entries. Each sensor entry holds its
 * CalResultPoint steps, with the value, pre-calibration value, ADC count, temperature, bottle and
 * response factor of each step. The constructors start both lists empty, so the CalSpanDone
 * properties work on a fresh object.
 */
using System.Collections.Generic;
using System.Linq;
using CommonDevice;
using Compliance.Data;

namespace ComplianceLib.ViewModels.CalAndBump
{
    public class CalResultInfo
    {
        public CalResultInfo()
        {
            Sensors = new List<CalResultSensor>();
        }

        public string CarriedOutBy { get; set; }
        public bool ShowVibrationCheck { get; set; }
        public bool VisibleAlarmCheck { get; set; }
        public bool AudioAlarmCheck { get; set; }
        public bool VibrationAlarmCheck { get; set; }
        public bool VisualInspection { get; set; }
        public bool IsFreshAirCalibration { get; set; }
        public List<CalResultSensor> Sensors { get; set; }
        public ComplianceInterfaces.CalCertificatesInfo Certificate { get; set; }
        /// <summary>
        /// True when at least one sensor has a Span1 point; an empty sensor list gives false.
        /// </summary>
        public bool CalSpanDone { get { return Sensors.Count(f => f.CalSpanDone) > 0; } }
    }
    public class CalResultSensor
    {
        public CalResultSensor()
        {
            CalResultPoints = new List<CalResultPoint>();
        }

        public int Sensor { get; set; }
        public string Number { get; set; }
        public string Label { get; set; }
        public string CalibrationDone { get; set; }
        public List<CalResultPoint> CalResultPoints { get; set; }
        /// <summary>
        /// True when any point's step is Span1, whatever that point's Valid or Skipped flags say.
        /// </summary>
        public bool CalSpanDone { get { return CalResultPoints.FirstOrDefault(f => f.CalStep == CalSteps.Span1) != null; } }
    }

    public class CalResultPoint
    {
        public CalSteps CalStep { get; set; }
        public ushort Value { get; set; }
        public ushort PreCalValue { get; set; }
        public uint ADC { get; set; }
        public short Temperature { get; set; }
        public GasBottle Bottle { get; set; }
        public ushort ResponseFactor { get; set; }
        public bool Valid { get; set; }
        public bool Skipped { get; set; }
    }
}
