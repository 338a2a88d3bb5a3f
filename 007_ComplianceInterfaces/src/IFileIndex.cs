/*
 * An index entry for a saved settings file: device type, name, description, path, ID and
 * compliance flag, saved asynchronously.
 */
using System.Threading.Tasks;

namespace ComplianceInterfaces
{
    public interface IFileIndex
    {
        int DeviceType { get; set; }
        string Name { get; set; }
        string Description { get; set; }
        string FullPath { get; set; }
        int ID { get; set; }
        bool UseForCompliance { get; set; }
        Task Save();
    }
}
