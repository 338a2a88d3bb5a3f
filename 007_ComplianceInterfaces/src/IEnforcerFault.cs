/*
 * A fault with its detail and message; HandleFaultLogChange takes no arguments.
 */
namespace ComplianceInterfaces
{
    public delegate void HandleFaultLogChange();

    public interface IEnforcerFault
    {
        string Fault { get; set; }
        string Detail { get; set; }

        ICommsMessage Message { get; set; }
    }
}
