/*
 * Adds a MIPEX-specific conversion on top of the error-flag handling. Raw readings above 990 are
 * treated as percent in thousandths, and lower readings as ppm in tens.
 */
namespace CommonDevice
{
	public class MIPEXSensorDefinition : SensorWithErrorDefinition
	{
		public override double ValueToDouble(ushort v, out string units)
		{
			units = Units;
			if ((v & 0x8000) != 0)
			{
				return double.NaN;
			}
			double d = (double)v;
			
			// For example, 1200 gives 1.2 % with three display decimals, and 50 gives 500 ppm with
			// none. Each read also resets DisplayDecimals and Maximum on this definition.
			if (v > 990)
			{
				d /= 1000;
				DisplayDecimals = 3;
				units = "%";
				Maximum = 9990;
			}
			else
			{
				d *= 10;
				DisplayDecimals = 0;
				units = "ppm";
				Maximum = 9990;
			}
      
			return d;
		}

		public override ushort DoubleToValue(double v)
		{
			if (double.IsNaN(v))
			{
				return 0x8000;
			}
			// This reverses the ppm and percent scaling, so 500 becomes 50 and 1.2 becomes 1200.
			if (v > 10)
			{
				v /= 10;
			}
			else
			{
				v *= 1000;
			}
			return (ushort)v;
		}
	}
}
