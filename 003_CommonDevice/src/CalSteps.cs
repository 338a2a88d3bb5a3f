/*
 * Enumerates four steps, numbered 0 to 3 in declared order.
 */
namespace CommonDevice
{
	public enum CalSteps
	{
		Zero
			, FreshAir
			, Span1
			, Span2
	}
}
