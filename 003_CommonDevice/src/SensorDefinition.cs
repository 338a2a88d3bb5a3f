/*
 * Converts between raw 16-bit sensor register values and engineering values, and formats them for
 * display. The base class scales by a power of ten and an offset. SensorWithErrorDefinition treats
 * any value with the 0x8000 bit set as an error code that maps to a localized message.
 */
using System;
using ComplianceInterfaces;
using Language.ResX;

namespace CommonDevice
{
	public class SensorDefinition : ISensorDefinition
	{

		private SensorUnits[] _UnitsOptions;
		public int ID { get; set; }
		public string Label { get; set; }
		public string Gas { get; set; }
		public ComplianceType ComplianceType { get; set; }
		public bool CanCalibrateWithN2 { get; set; }
		public double MolecularWeight { get; set; }
		public ushort AlarmType { get; set; }
		public int DisplayDecimals { get; set; }
		public int ConversionDecimals { get; set; }
		public string Units { get; set; }
		public double Offset { get; set; }
		public double Maximum { get; set; }
		public double Minimum { get; set; }
		public bool hasFilterTest { get; set; }
		public double FreshAirConcentration { get; set; }
		public SensorUnits SelectedUnits { get; set; }
		public bool NeedsZeroGas { get; set; }
		public double [] DefaultAlarms { get; set; }

		public string LongLabel
		{
			// With Label "CO", Minimum 0, Maximum 500, DisplayDecimals 0 and Units "ppm", this
			// gives "CO 0-500 ppm".
			get { return Label + " " + Minimum.ToString("F0") + "-" + FormatValue(Maximum) + " " + Units; }
		}
		public SensorUnits[] UnitsOptions
		{
			get { return _UnitsOptions; }
			// Setting this property also selects the first option, so an empty array throws here.
			set { _UnitsOptions = value; SelectedUnits = _UnitsOptions[0]; }
		}

		public SensorDefinition()
		{
			FreshAirConcentration = 0;
			NeedsZeroGas = false;
			hasFilterTest = false;
			CanCalibrateWithN2 = false;
			DefaultAlarms = null;
		}

		public virtual ushort DoubleToValue(double v)
		{
			v += Offset;
			// With Offset 0 and ConversionDecimals 1, 20.5 becomes 205; rounded, so that 2.05
			// (204.99999...) with two decimals is stored as 205.
			v *= Math.Pow(10, ConversionDecimals);
			return (ushort)Math.Round(v);
		}

		/// <summary>
		/// This is the inverse of DoubleToValue: 205 with ConversionDecimals 1 and Offset 0 gives
		/// 20.5.
		/// </summary>
		public virtual double ValueToDouble(ushort v, out string units)
		{
			units = Units;
			return (double)v / Math.Pow(10, ConversionDecimals) - Offset;
		}

		public virtual bool IsError(ushort v)
		{
			return false;
		}

		/// <summary>
		/// The units come from ValueToDouble rather than from Units, so any override that switches
		/// units is reflected in the text.
		/// </summary>
		public virtual string ValueToString(ushort v)
		{
			string u;
			return (FormatValue(ValueToDouble(v, out u)) + " " + u);
		}

		public virtual string FormatValue(double d)
		{
			return d.ToString("F" + DisplayDecimals);
		}

		public virtual string ErrorValue(ushort v)
		{
			return "";
		}
	}


	/// <summary>
	/// The high bit 0x8000 marks an error reading, and a NaN value is written back as 0x8000.
	/// </summary>
	public class SensorWithErrorDefinition : SensorDefinition
	{
		public override ushort DoubleToValue(double v)
		{
			if (double.IsNaN(v))
			{
				return 0x8000;
			}
			return base.DoubleToValue(v);
		}

		public override double ValueToDouble(ushort v, out string units)
		{
			// The out parameter has to be assigned before the early NaN return.
			units = Units;
			if ((v & 0x8000) != 0)
			{
				return double.NaN;
			}
			return base.ValueToDouble(v, out units);
		}

		public override bool IsError(ushort v)
		{
			return ((v & 0x8000) != 0);
		}

		/// <summary>
		/// Known codes map to specific messages, any other value with the high bit set reports
		/// Fault, and a normal reading gives an empty string.
		/// </summary>
		public override string ErrorValue(ushort v)
		{
			if ((v & 0x8000) != 0)
			{
				switch (v)
				{
					case 0x8001:
						return AppResources.WarmingUp; // warming up
					case 0x8002:
						return AppResources.ZeroShift; // zero shift
					case 0x8003:
						return AppResources.TempShift; // temp shift
					case 0x8005:
						return AppResources.Fault; // fault
					case 0x8006:
						return AppResources.NotFitted; // not fitted
					case 0x800a:
						return "OVR";
					case 0x800b:
						return "NEG";
					default:
						return AppResources.Fault; // fault
				}
			}
			return "";
		}
	}
}
