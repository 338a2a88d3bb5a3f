/*
 * Queues messages to a device and reports replies and timeouts as events.
 */
namespace ComplianceInterfaces
{
    public interface IDeviceCommunicator
    {
        void QueueMessage(ICommsMessage m);
        event HandleIncomingMessage IncomingMessage;
        event HandleIncomingMessage MessageTimeout;
    }
}
