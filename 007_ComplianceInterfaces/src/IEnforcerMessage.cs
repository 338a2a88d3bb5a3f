/*
 * Marks a message that only the Enforcer dock answers.
 */
namespace ComplianceInterfaces
{
    public interface IEnforcerMessage
    {
    }
}
