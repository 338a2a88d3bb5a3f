using System;
using System.IO;
using ComplianceInterfaces;

[assembly: Xamarin.Forms.Dependency(typeof(Compliance.Droid.PathProvider))]
namespace Compliance.Droid
{
    public class PathProvider : IPathProvider
    {
        /// <summary>
        /// The app's private files folder; callers add their own subfolders (Dortetia/Configs/...).
        /// </summary>
        public string DortetiaFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create); }
        }

        /// <summary>
        /// The shared Download folder, made if it is missing.
        /// </summary>
        public string DownloadsFolder
        {
            get
            {
                Directory.CreateDirectory(DownloadPath);
                return DownloadPath;
            }
        }

        static string DownloadPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Download"); }
        }

        // Both are false when the Download folder is missing.
        public bool isReadonly
        {
            get
            {
                var dir = new DirectoryInfo(DownloadPath);
                return dir.Exists && (dir.Attributes & FileAttributes.ReadOnly) != 0;
            }
        }

        public bool isWriteable
        {
            get
            {
                var dir = new DirectoryInfo(DownloadPath);
                return dir.Exists && (dir.Attributes & FileAttributes.ReadOnly) == 0;
            }
        }
    }
}
