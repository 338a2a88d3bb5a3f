/*
 * Platform hook with a single yes-or-no location query.
 */
namespace ComplianceInterfaces
{
    public interface ILocationServices
    {
        // true if yes and location services are running
        bool IsLocationServiceEnabled();
    }
}
