/*
 * A listed log session and finished flag; also declares HandleIncomingMessage.
 */
namespace ComplianceInterfaces
{
    public delegate void HandleIncomingMessage(ICommsMessage m);

    public interface ISessionProgress
    {
        ILogSession LogSession { get; }
        bool Finished { get; }
    }
}
