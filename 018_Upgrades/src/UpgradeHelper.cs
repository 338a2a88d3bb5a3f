/*
 * Imports zipped upgrade packages into the upgrade store and answers version queries against
 * stored upgrades. Packages arrive as in-memory streams from embedded .upg resources, from .upg
 * files in the downloads folder, or from a direct caller. SaveUpgradeFile writes each one to a
 * fixed zip, and ProcessUpgradeFile extracts it into a fresh folder. ReadInfo parses
 * upgradeinfo.xml into an UpgradeInfo and fills the shared hashList field, which the hash check
 * that follows reads, so the two calls must stay in that order. Image files are then matched by
 * name, their byte sums are checked against the stored checksums, and the record is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Threading.Tasks;

using Compliance.Data;
using ComplianceInterfaces;

using Xamarin.Essentials;
using System.IO.Compression;
using ComplianceDebug;

namespace Upgrades
{
    public class UpgradeHelper
    {
        /// <summary>
        /// Holds field values read from upgradeinfo.xml in document order. It is rebuilt on every
        /// ReadInfo call and consumed by the hash check in ProcessUpgradeFile.
        /// </summary>
        List<string> hashList;

        public UpgradeHelper ()
        {
        }

        /// <summary>
        /// Returns the first stored upgrade for the device type, in the order GetItemsAsync yields
        /// them, whose firmware is newer than version, or null if there is none. The comparison is
        /// numeric per component, so firmware "1.10" beats version "1.2". This is the first match,
        /// not necessarily the newest. A version string with fewer than two components or with
        /// non-numeric parts makes Version throw.
        /// </summary>
        public async Task<UpgradeInfo> UpgradeAvailable(int device_type, string version)
        {
            Version app_v = new Version(version);
            var upg = await UpgradeInfo.GetItemsAsync(device_type);
            foreach (var u in upg)
            {
                if (u.HasFirmware)
                {
                    Version upg_v = new Version(u.FirmwareVersion);
                    if (upg_v > app_v)
                        return u;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the highest UpgradeVersion among the stored upgrades for the device type, as a
        /// string. With no stored upgrades, the starting "0.0" is returned. For example, upgrades
        /// 1.2 and 1.10 give "1.10".
        /// </summary>
        public async Task<string> LatestVersion(int device_type)
        {
            Version app_v = new Version("0.0");
            var upg = await UpgradeInfo.GetItemsAsync(device_type);
            foreach (var u in upg)
            {
                Version upg_v = new Version(u.UpgradeVersion);
                if (upg_v > app_v)
                    app_v = upg_v;
            }
            return app_v.ToString();
        }

        /// <summary>
        /// Returns true when the upgrade names no required app version, or when the running app's
        /// version is at least the required one; app 2.1 against a requirement of 2.0 passes.
        /// Unparseable versions are logged and give false.
        /// </summary>
        public static bool CanWriteUpgrade(UpgradeInfo item)
        {
            if (String.IsNullOrEmpty(item.RequiresApp))
                return true;

            string cur_v = VersionTracking.CurrentVersion;
            try
            {
                Version av = new Version(cur_v);
                Version rv = new Version(item.RequiresApp);

                return av >= rv;
            }
            catch (Exception ee)
            {
                Debug.WriteLine("Exception in version check " + ee.Message);
            }
            return false;
        }

        /// <summary>
        /// Copies element values from the XML into info and hashList. It returns true on reaching
        /// the closing upgradeinfo element and false if the document ends first.
        /// </summary>
        bool ReadInfo(string file, UpgradeInfo info)
        {
            // Remembers whether the last opened element was firmware or bootloader, so that a
            // following version or csum element goes to the matching pair of fields. Every end
            // element clears it.
            string fw_or_bl = "";

            hashList = new List<string>();

            using (StreamReader reader = new StreamReader(file))
            {
                using (XmlReader xmlReader = XmlReader.Create(reader))
                {
                    while (xmlReader.Read())
                    {
                        switch (xmlReader.NodeType)
                        {
                            case XmlNodeType.Element:
                                switch (xmlReader.Name)
                                {
                                    case "devicetype":
                                        // Steps onto the element's text node so that
                                        // ReadContentAsString returns its text.
                                        xmlReader.Read();
                                        string dt = xmlReader.ReadContentAsString();
                                        // int.Parse throws on a non-numeric device type, and the
                                        // exception propagates to the caller.
                                        info.DeviceType = int.Parse(dt);
                                        hashList.Add(dt);
                                        break;
                                    case "firmware":
                                        fw_or_bl = xmlReader.Name;
                                        break;
                                    case "bootloader":
                                        fw_or_bl = xmlReader.Name;
                                        break;
                                    case "upgradeversion":
                                        xmlReader.Read();
                                        info.UpgradeVersion = xmlReader.ReadContentAsString();
                                        hashList.Add(info.UpgradeVersion);
                                        break;
                                    case "pcb":
                                        xmlReader.Read();
                                        info.PCB = xmlReader.ReadContentAsString();
                                        hashList.Add(info.PCB);
                                        break;
                                    case "requiresapp":
                                        xmlReader.Read();
                                        info.RequiresApp = xmlReader.ReadContentAsString();
                                        hashList.Add(info.RequiresApp);
                                        break;
                                    case "version":
                                        xmlReader.Read();
                                        string vers = xmlReader.ReadContentAsString();
                                        switch (fw_or_bl)
                                        {
                                            case "firmware":
                                                info.FirmwareVersion = vers;
                                                break;
                                            case "bootloader":
                                                info.BootloaderVersion = vers;
                                                break;
                                        }
                                        hashList.Add(vers);
                                        break;
                                    case "csum":
                                        xmlReader.Read();
                                        string csum = xmlReader.ReadContentAsString();
                                        switch (fw_or_bl)
                                        {
                                            case "firmware":
                                                info.FirmwareCSUM = csum;
                                                break;
                                            case "bootloader":
                                                info.BootloaderCSUM = csum;
                                                break;
                                        }
                                        hashList.Add(csum);
                                        break;
                                    // The hash value itself is not added to hashList, so the hash
                                    // covers only the other fields.
                                    case "hash":
                                        xmlReader.Read();
                                        info.Hash = xmlReader.ReadContentAsString();
                                        break;
                                }
                                break;
                            case XmlNodeType.EndElement:
                                fw_or_bl = "";
                                if (xmlReader.Name == "upgradeinfo")
                                {
                                    return true;
                                }
                                break;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the upgrades folder under local application data, creating it on each read if it
        /// is missing.
        /// </summary>
        public string UpgradePath
        {
            get
            {
                string p = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                p = System.IO.Path.Combine(p, "upgrades");
                if (!Directory.Exists(p))
                    Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>
        /// Writes the package to upgrade.zip in UpgradePath, replacing any earlier copy. It then
        /// processes the zip with an empty version so that the package's own upgrade version is
        /// kept.
        /// </summary>
        public async Task SaveUpgradeFile(MemoryStream st)
        {
            // A file opened with the app at a cold start comes before the splash opens the database.
            if (!Database.Instance.IsOpen)
                await Database.Instance.OpenDatabase();
            string path = UpgradePath;
            string zip = Path.Combine(path, "upgrade.zip");
            if (File.Exists(zip))
                File.Delete(zip);
            File.WriteAllBytes(zip, st.ToArray());

            await ProcessUpgradeFile("", path, zip);
        }

        /// <summary>
        /// Concatenates the string forms of the inputs, appends a fixed suffix, encodes the result
        /// as ASCII and returns its SHA-1 digest as 40 lowercase hex characters. For example,
        /// inputs 1 and "2.0" hash the text "12.0" followed by the suffix.
        /// </summary>
        string GenerateHash(object[] input)
        {
            StringBuilder sb = new StringBuilder();

            foreach (var x in input)
            {
                sb.Append(x.ToString());
            }
            string sourceString = sb.ToString();

            Encoder enc = Encoding.ASCII.GetEncoder();
            sourceString += "n4p0l30n";
            // One byte per character is enough because ASCII encodes each char as a single byte.
            byte[] bs = new byte[sourceString.Length];
            enc.GetBytes(sourceString.ToCharArray(), 0, sourceString.Length, bs, 0, true);

            var x1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            var y = x1.ComputeHash(bs);
            return BitConverter.ToString(y).Replace("-", "").ToLower();
        }

        /// <summary>
        /// Extracts the zip into a new folder, validates its info file and image checksums, and
        /// stores the resulting record. Any failure deletes the folder and rethrows.
        /// </summary>
        public async Task ProcessUpgradeFile(string version, string path, string zip)
        {
            // The folder name is the hash code of the current tick count, so each call normally
            // gets its own folder.
            string dest = System.IO.Path.Combine(path, DateTime.Now.Ticks.GetHashCode().ToString());

            try
            {
                Directory.CreateDirectory(dest);
                ZipFile.ExtractToDirectory(zip, dest);
                UpgradeInfo info = new UpgradeInfo();
                info.RootPath = dest;
                string info_file = System.IO.Path.Combine(dest, "upgradeinfo.xml");
                if (File.Exists(info_file))
                {
                    if (!ReadInfo(info_file, info))
                    {
                        throw new Exception("Invalid upgrade info");
                    }
                }
                else
                {
                    throw new Exception("Missing upgrade info");
                }

                string ci = info.Hash;

                // check the hash for the upginfo file
                if (ci != GenerateHash(hashList.ToArray()))
                {
                    throw new Exception("UpgradeInfo hash failed");
                }
                Log.Debug("Adding upgrade " + info.UpgradeVersion + " for " + info.DeviceType.ToString("X4"));
                // A non-empty version overrides the package's upgrade version after the hash
                // check, so the override is not covered by the hash.
                if (!String.IsNullOrEmpty(version))
                {
                    info.UpgradeVersion = version;
                }

                // If a record with the same device type, upgrade version and PCB already exists,
                // its ID is carried over to the new record.
                var current = await UpgradeInfo.ItemExistsAsync(info.DeviceType, info.UpgradeVersion, info.PCB);
                if (current != null)
                    info.ID = current.ID;

                // Only top-level files are examined. If several firmware names are present, the
                // last one enumerated sets FirmwarePath.
                foreach (var p in Directory.GetFiles(dest))
                {
                    if (Path.GetFileName(p) == "firmware.hex")
                    {
                        info.HasFirmware = true;
                        info.FirmwarePath = p;
                    }
                    if (Path.GetFileName(p) == "firmware.bin")
                    {
                        info.HasFirmware = true;
                        info.FirmwarePath = p;
                    }
                    if (Path.GetFileName(p) == "firmware.img")
                    {
                        info.HasFirmware = true;
                        info.FirmwarePath = p;
                    }
                    if (Path.GetFileName(p) == "bootloader.hex")
                    {
                        info.HasBootloader = true;
                        info.BootloaderPath = p;
                    }
                }

                // CheckCRC throws on a mismatch, which falls into the catch below and discards the
                // upgrade.
                if (info.HasFirmware)
                {
                    CheckCRC(info.FirmwarePath, info.FirmwareCSUM);
                }
                if (info.HasBootloader)
                {
                    CheckCRC(info.BootloaderPath, info.BootloaderCSUM);
                }

                await info.AddItemAsync();
            }
            catch (Exception ee)
            {
                // Removes the extracted files, so a failed package leaves nothing behind, before
                // the exception goes back to the caller.
                Directory.Delete(dest, true);
                Log.Error("Failed to Process upgrade " + ee.Message);
                throw;
            }
        }

        /// <summary>
        /// Sums the file's bytes into an unsigned total, hashes its decimal form with GenerateHash,
        /// and throws if the result differs from hash, so it returns true only on a match. The
        /// total wraps around at 2^32 in the default unchecked context.
        /// </summary>
        public bool CheckCRC(string path, string hash)
        {
            uint total = 0;

            // .hex files are summed line by line as ASCII text, so line-ending characters are left
            // out of the total. Other files are summed byte for byte.
            if (Path.GetExtension(path) == ".hex")
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    while(!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        Encoder enc = Encoding.ASCII.GetEncoder();

                        byte[] bs = new byte[line.Length];
                        enc.GetBytes(line.ToCharArray(), 0, line.Length, bs, 0, true);

                        foreach (var b in bs)
                        {
                            total += b;
                        }
                    }
                }
            }
            else
            {
                using (FileStream reader = new FileStream(path, FileMode.Open))
                {
                    byte[] bs = new byte[256];

                    int n;
                    while ((n = reader.Read(bs, 0, bs.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            total += bs[i];
                        }
                    }
                }
            }

            // For example, bytes 10, 20 and 30 give a total of 60, and the expected value is
            // GenerateHash over "60".
            var x = GenerateHash(new string[] { total.ToString() });
            if (x != hash)
            {
                throw new Exception("File CRC failed to match");
            }
            return true;
        }

        /// <summary>
        /// Passes each embedded resource whose name ends in .upg to SaveUpgradeFile. The returned
        /// task is discarded, so processing continues after this method returns. The catch here
        /// only covers resource enumeration and copying.
        /// </summary>
        public void ProcessEmbeddedUpgrade()
        {
            try
            { 
                var res = this.GetType().Assembly.GetManifestResourceNames();
                foreach (var r in res)
                {
                    if (r.EndsWith(".upg"))
                    {
                        var st = this.GetType().Assembly.GetManifestResourceStream(r);
                        MemoryStream mem_st = new MemoryStream();
                        st.CopyTo(mem_st);

                        _ = SaveUpgradeFile(mem_st);                        
                    }
                }
            }
            catch (Exception)
            { 
            }
        }

        /// <summary>
        /// Processes the .upg files in the downloads folder supplied by the platform's
        /// IPathProvider.
        /// </summary>
        public async Task ProcessDownloadsFolder(IProgress<double> progress)
        {    
            var path = Xamarin.Forms.DependencyService.Get<IPathProvider>().DownloadsFolder;
            await ProcessFolder(path, progress);
        }

        /// <summary>
        /// Counts the .upg files in the downloads folder, logging and returning 0 if the folder
        /// cannot be listed.
        /// </summary>
        public int CountFilesToProcess()
        {
            var path = Xamarin.Forms.DependencyService.Get<IPathProvider>().DownloadsFolder;
            try
            {
                return Directory.GetFiles(path, "*.upg").Length;
            }
            catch (Exception ee)
            {
                Log.Error("Failed to check upgrade files " + ee.Message);
            }
            return 0;
        }

        /// <summary>
        /// Imports each .upg file in turn, then deletes it whether or not the import succeeded.
        /// Progress is reported only after a success, as successes over all files: with 4 files of
        /// which 3 succeed, the last report is 0.75.
        /// </summary>
        private async Task ProcessFolder(string folder, IProgress<double> progress)
        {
            var files = Directory.GetFiles(folder, "*.upg");
            int count = 0;
            foreach (var f in files)
            {
                Log.Debug("Processing upgrade " + f);
                try
                {
                    long length = new FileInfo(f).Length;
                    MemoryStream mem_st = new MemoryStream();
                    mem_st.Write(File.ReadAllBytes(f), 0, (int)length);

                    await SaveUpgradeFile(mem_st);
                    count++;
                    progress.Report((double)count / files.Length);
                }
                catch (Exception ee)
                {
                    Log.Debug("Error processing " + f + " " + ee.Message);
                }

                try
                {
                    File.Delete(f);
                }
                catch (Exception ee)
                {
                    Log.Debug("Error deleting " + f + " " + ee.Message);
                }
            }
        }
    }
}
