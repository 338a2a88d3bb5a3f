/*
 * A log download step: data so far, finished and failed flags.
 */
namespace ComplianceInterfaces
{
    public interface ILogProgress
    {
        ILogData LogData { get; }
        bool Finished { get; }
        bool Failed { get; }
    }
}
