/*
 * Pages event log reads by Offset, EventsPerMessage and a more-needed check.
 */
namespace ComplianceInterfaces
{
    public interface IEventLogMessage
    {
        ushort EventsPerMessage { get; }
        ushort Offset { get; set; }
        bool MoreEventsNeeded(IDevice device);
    }
}
