/*
 * Tests for loading .upg upgrade packages and for the app-version gate, using a package built in
 * memory. Package zips an info file, a firmware binary and a bootloader hex file, with checksums
 * and an info hash made the same way as the package maker's, so single changes (a flipped firmware
 * byte, another version) give exactly one mismatch. Each database test first opens the shared
 * database under a temporary data folder and clears stored upgrades, because the tests share that
 * database and run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Compliance.Data;
using Upgrades;
using Xamarin.Essentials;
using Xunit;

namespace Compliance.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// One unique folder per test run, so files from earlier runs never count.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceUpgradeTests-" + Guid.NewGuid().ToString("N"));

        const string Bootloader = ":020000040000FA\n:10000000000102030405060708090A0B0C0D0E0F78\n:00000001FF\n";

        /// <summary>600 bytes: two whole 256-byte blocks and a part block.</summary>
        static readonly byte[] Firmware = new byte[600];

        static UpgradeTests()
        {
            // The cast keeps the low byte, so the values wrap and vary: i = 37 gives 260, stored
            // as 4.
            for (int i = 0; i < Firmware.Length; i++)
                Firmware[i] = (byte)(i * 7 + 1);
        }

        /// <summary>The package maker's hash: SHA1 of the values joined, then the salt, in lower-case hex.</summary>
        static string Hash(params string[] values)
        {
            // ToHexString returns upper case, hence the lowering; for example Hash("640", "1.2")
            // hashes "6401.2" followed by the salt.
            return Convert.ToHexString(SHA1.HashData(Encoding.ASCII.GetBytes(string.Concat(values) + "n4p0l30n"))).ToLowerInvariant();
        }

        /// <summary>
        /// A .upg zip for device type 640: upgradeinfo.xml, firmware.bin and bootloader.hex with their checksums
        /// (byte sum of the binary, character sum of the hex lines). The info names `version`, its hash is made over 1.2.
        /// </summary>
        static MemoryStream Package(byte[] firmware, string version = "1.2")
        {
            uint fw = 0, bl = 0;
            // The sum is always taken over the pristine Firmware, not the argument, so a changed
            // firmware argument carries a stale checksum. A uint cannot overflow here: at most 600
            // × 255 = 153000.
            foreach (byte b in Firmware) fw += b;
            // Newlines are dropped, so only the record characters count.
            foreach (char c in Bootloader.Replace("\n", "")) bl += c;
            string fwSum = Hash(fw.ToString()), blSum = Hash(bl.ToString());
            // The hash always covers version 1.2, so any other version argument yields an info
            // whose hash fails.
            string hash = Hash("640", "1.2", "B", "1.0", "2.1.0", fwSum, "1.0.3", blSum);
            string xml = "<?xml version=\"1.0\"?>\n<upgradeinfo>\n  <devicetype>640</devicetype>\n  <upgradeversion>" + version + "</upgradeversion>\n"
                + "  <pcb>B</pcb>\n  <requiresapp>1.0</requiresapp>\n  <firmware>\n    <version>2.1.0</version>\n    <csum>" + fwSum + "</csum>\n  </firmware>\n"
                + "  <bootloader>\n    <version>1.0.3</version>\n    <csum>" + blSum + "</csum>\n  </bootloader>\n  <hash>" + hash + "</hash>\n</upgradeinfo>\n";

            var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after disposal, which finishes writing the
            // zip.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                using (var w = new StreamWriter(zip.CreateEntry("upgradeinfo.xml").Open()))
                    w.Write(xml);
                using (var s = zip.CreateEntry("firmware.bin").Open())
                    s.Write(firmware);
                using (var w = new StreamWriter(zip.CreateEntry("bootloader.hex").Open()))
                    w.Write(Bootloader);
            }
            return ms;
        }

        /// <summary>Opens the database in a temporary app data folder (where the upgrades are unpacked too), with no upgrades stored.</summary>
        static async Task Open()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            await Database.Instance.OpenDatabase();
            Assert.True(Database.Instance.IsOpen);
            // Upgrades stored by earlier tests are cleared so the counts below start from zero.
            await Database.Instance.DB.DeleteAllAsync<UpgradeInfo>();
        }

        [Fact]
        public async Task A_package_from_a_stream_is_checked_unpacked_and_stored_once_per_version()
        {
            await Open();
            var helper = new UpgradeHelper();
            await helper.SaveUpgradeFile(Package(Firmware));
            // The second save of the same version must not add a second record.
            await helper.SaveUpgradeFile(Package(Firmware));

            var info = Assert.Single(await UpgradeInfo.GetItemsAsync(640));
            Assert.Equal(("1.2", "B", "1.0", "2.1.0", "1.0.3"), (info.UpgradeVersion, info.PCB, info.RequiresApp, info.FirmwareVersion, info.BootloaderVersion));
            Assert.True(info.HasFirmware && info.HasBootloader);
            Assert.Equal(Firmware, File.ReadAllBytes(info.FirmwarePath));
            Assert.Equal(Path.Combine(info.RootPath, "bootloader.hex"), info.BootloaderPath);
            Assert.StartsWith(helper.UpgradePath, info.RootPath);
        }

        [Fact]
        public async Task A_corrupted_firmware_file_is_rejected_and_its_files_removed()
        {
            await Open();
            var helper = new UpgradeHelper();
            // Counted first, to prove the folder unpacked for the failed package is removed again.
            int folders = Directory.GetDirectories(helper.UpgradePath).Length;
            var firmware = (byte[])Firmware.Clone();
            // Firmware[599] is (599 × 7 + 1) mod 256 = 98; flipping bit 4 makes it 114, so the
            // byte sum rises by 16 and no longer matches the stored checksum.
            firmware[599] ^= 0x10;

            var e = await Assert.ThrowsAsync<Exception>(() => helper.SaveUpgradeFile(Package(firmware)));
            Assert.Equal("File CRC failed to match", e.Message);
            Assert.Empty(await UpgradeInfo.GetItemsAsync(640));
            Assert.Equal(folders, Directory.GetDirectories(helper.UpgradePath).Length);
        }

        [Fact]
        public async Task An_upgrade_info_changed_after_its_hash_was_made_is_rejected()
        {
            await Open();
            var e = await Assert.ThrowsAsync<Exception>(() => new UpgradeHelper().SaveUpgradeFile(Package(Firmware, "1.3")));
            Assert.Equal("UpgradeInfo hash failed", e.Message);
            Assert.Empty(await UpgradeInfo.GetItemsAsync(640));
        }

        [Fact]
        public void A_hex_file_cut_off_before_its_end_record_is_refused_as_invalid()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".hex");
            // Dropping the end record leaves two records; input that ends without one must be
            // refused rather than accepted as read.
            File.WriteAllText(path, Bootloader.Replace(":00000001FF\n", ""));
            var e = Assert.Throws<Exception>(() => new ComplianceInterfaces.IntelHexFile(path));
            Assert.Equal("Invalid Hex File at line 2", e.Message);
        }

        [Fact]
        public void An_upgrade_may_be_written_only_by_the_app_version_it_requires_or_later()
        {
            var current = new Version(VersionTracking.CurrentVersion);
            // An empty RequiresApp puts no limit on the app version.
            Assert.True(UpgradeHelper.CanWriteUpgrade(new UpgradeInfo()));
            Assert.True(UpgradeHelper.CanWriteUpgrade(new UpgradeInfo { RequiresApp = current.ToString() }));
            // For example, app version 1.4 may not write an upgrade requiring "2.0".
            Assert.False(UpgradeHelper.CanWriteUpgrade(new UpgradeInfo { RequiresApp = (current.Major + 1) + ".0" }));
        }
    }
}
