using System.Collections.Generic;
using System.IO;
using System.Linq;
using ComplianceInterfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Compliance.Droid.AndroidSave))]
namespace Compliance.Droid
{
    /// <summary>
    /// Files are kept per kind and device under the app folder, e.g.
    /// Dortetia/CalCertificates/SST4-01/123456782024-01-31-120000.pdf.
    /// </summary>
    public class AndroidSave : ISave
    {
        /// <summary>
        /// Writes the whole stream, whatever its position, as folder/filename under the content
        /// type's folder ("CalCertificates", "DataLogs") and returns the full path.
        /// </summary>
        public string Save(string filename, string folder, string contentType, MemoryStream stream)
        {
            string path = Folder(contentType, folder);
            Directory.CreateDirectory(path);
            path = Path.Combine(path, filename);
            File.WriteAllBytes(path, stream.ToArray());
            return path;
        }

        public List<string> ReadCertificateFiles(string folder)
        {
            return Files(Folder("CalCertificates", folder), "*.pdf");
        }

        // The CSV exports written beside the sessions are left out.
        public List<string> ReadLogSessionFiles(string folder)
        {
            return Files(Folder("DataLogs", folder), "*.sess");
        }

        static string Folder(string contentType, string folder)
        {
            return Path.Combine(new PathProvider().DortetiaFolder, "Dortetia", contentType, folder);
        }

        static List<string> Files(string path, string pattern)
        {
            if (!Directory.Exists(path))
                return new List<string>();
            return Directory.GetFiles(path, pattern).ToList();
        }
    }
}
