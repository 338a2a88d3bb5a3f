/*
 * Cloud connection settings with URLs and UIDs for site, device and server; StationName and
 * AllowServer are read-only, and Save runs asynchronously.
 */
using System.Threading.Tasks;

namespace ComplianceInterfaces
{
    public interface ICloudSetup
    {
        bool UseCloud { get; set; }
        string StationName { get; }
        string ComplianceURL { get; set; }
        string SiteUID { get; set; }
        bool AllowServer { get; }
        string ServerURL { get; set; }
        string DeviceUID { get; set; }
        bool EnableSave { get; set; }
        Task Save();
    }
}
