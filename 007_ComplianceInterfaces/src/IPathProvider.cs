/*
 * Platform folder locations plus read-only and writeable flags for storage.
 */
namespace ComplianceInterfaces
{
    public interface IPathProvider
    {
        string DortetiaFolder { get; }
        string DownloadsFolder { get; }
        bool isReadonly { get; }
        bool isWriteable { get; }
    }
}
