/*
 * Describes an available upgrade package: which parts it has, the target device type and PCB,
 * versions, file paths, root path and required app version.
 */
namespace ComplianceInterfaces
{
    public interface IUpgradeInfo
    {
        bool HasFirmware { get; set; }
        bool HasBootloader { get; set; }
        int DeviceType { get; set; }
        string PCB { get; set; }
        string FirmwareVersion { get; set; }
        string BootloaderVersion { get; set; }
        string FirmwarePath { get; set; }
        string BootloaderPath { get; set; }
        string RootPath { get; set; }
        string UpgradeVersion { get; set; }
        string RequiresApp { get; set; }
    }
}
