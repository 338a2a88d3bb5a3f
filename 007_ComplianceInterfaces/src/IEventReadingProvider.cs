/*
 * Reports how many events exist and returns one by offset.
 */
namespace ComplianceInterfaces
{
    public interface IEventReadingProvider
    {
        int NumberOfEvents { get; set; }
        IEventLog GetLogEntry(int offset);
    }
}
