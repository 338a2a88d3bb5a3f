/*
 * Describes a sensor fitted to a detector: its gas, compliance gas type, display and conversion
 * settings, range, alarm defaults and unit choices. SensorUnits and ComplianceType enumerate the
 * unit options and the gases that compliance checks compare.
 */
namespace ComplianceInterfaces
{
    public enum SensorUnits
    {
        /// <summary>
        /// Each Description gives the text EnumExtensions.GetDescription returns, so
        /// SensorUnits.percentvol displays as %Vol.
        /// </summary>
        [System.ComponentModel.Description("mg/m³")]
        mg,
        [System.ComponentModel.Description("ppm")]
        ppm,
        [System.ComponentModel.Description("%Vol")]
        percentvol,
        [System.ComponentModel.Description("%")]
        percent,
        [System.ComponentModel.Description("ppm/%")]
        autoppmperc
    }

    public enum ComplianceType
    {
        None,
        LEL,
        O2,
        CO2,
        CO,
        H2S,
        SO2,
        NO2,
        NH3,
        VOC,
        PH3,
        CL2,
        NO,
        H2,
        HCN,
        HCL,
        ETO,
        HCHO,
        ACN,
        THT,
        ALL,
        CH4S,
        HF,
        O3,
        ClO2,
        AsH3
    }

    public interface ISensorDefinition
    {
        int ID { get; set; }
        string Label { get; set; }
        string Gas { get; set; }
        ComplianceType ComplianceType { get; set; }
        bool hasFilterTest { get; }
        
        string LongLabel { get; }
        ushort AlarmType { get; set; }

        int DisplayDecimals { get; set; }
        int ConversionDecimals { get; set; }
        string Units { get; set; }
        double Offset { get; set; }
        double Maximum { get; set; }
        double Minimum { get; set; }
        double MolecularWeight { get; set; }
        double FreshAirConcentration { get; set; }

        /// <summary>
        /// Readings travel as ushort raw values; these convert them to text or a double with units,
        /// and back from a double.
        /// </summary>
        string ValueToString(ushort v);
        ushort DoubleToValue(double v);
        double ValueToDouble(ushort v, out string units);
        string FormatValue(double d);
        SensorUnits[] UnitsOptions { get; set; }
        SensorUnits SelectedUnits { get; set; }

        /// <summary>
        /// Some raw values are error codes rather than readings, and ErrorValue gives their text.
        /// </summary>
        bool IsError(ushort v);
        string ErrorValue(ushort v);

        bool NeedsZeroGas { get; set; }

        double[] DefaultAlarms { get; set; }
    }
}
