/*
 * Platform hook returning an identifier string for the phone.
 */
namespace ComplianceInterfaces
{
    public interface IPhone
    {
        string GetIdentifier();
    }
}
