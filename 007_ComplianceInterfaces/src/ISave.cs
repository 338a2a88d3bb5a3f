/*
 * Platform storage: saves a memory stream as a file and lists certificate and log files.
 */
using System.Collections.Generic;
using System.IO;

namespace ComplianceInterfaces
{
    public interface ISave
    {
        string Save(string filename, string folder, string contentType, System.IO.MemoryStream stream);
        List<string> ReadCertificateFiles(string folder);
        List<string> ReadLogSessionFiles(string folder);
    }
}
