/*
 * Adds a settable integer Timeout to whatever implements it.
 */
namespace ComplianceInterfaces
{
    public interface IHasTimeout
    {
        int Timeout { get; set; }
    }
}
