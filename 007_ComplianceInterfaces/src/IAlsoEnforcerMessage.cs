/*
 * Marks a device message that the Enforcer dock answers as well as a detector.
 */
namespace ComplianceInterfaces
{
    public interface IAlsoEnforcerMessage
    {
    }
}
