/*
 * Saves a DataLog session through the app's ISave, then checks that it is listed, read back and
 * parsed by CalCertificatesInfo, and that a CSV written beside it is not listed as a session or a
 * certificate.
 */
using System;
using System.IO;
using ComplianceData;
using ComplianceInterfaces;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// A new folder for each run, set as XDG_DATA_HOME so that the path asserted at 535 falls
        /// under it.
        /// </summary>
        static readonly string AppData = Path.Combine(Path.GetTempPath(), "CompliancePlatformTests-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void SavedSessionGoesThroughISaveToDisk()
        {
            FormsHost.Init();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            var log = new DataLog();
            log.Header.StartDate = new DateTime(2024, 1, 31, 12, 0, 0);
            log.Header.SerialNumber = "SN42";

            // Saved under folder SST4-01 with serial SN42.
            log.Save("SST4-01", "SN42");

            var save = DependencyService.Get<ISave>();
            string path = Assert.Single(save.ReadLogSessionFiles("SST4-01"));
            // The file name is the serial followed by the StartDate as yyyy-MM-dd-HHmmss: SN42 and
            // 2024-01-31 12:00:00 give SN422024-01-31-120000.sess, under
            // Dortetia/DataLogs/SST4-01.
            Assert.Equal(Path.Combine(AppData, "Dortetia", "DataLogs", "SST4-01", "SN422024-01-31-120000.sess"), path);
            Assert.Equal("SN42", DataLog.Read(path).Header.SerialNumber);
            Assert.Equal("SN42", new CalCertificatesInfo(null, "SST4", path).SerialNumber);
            // The CSV export written beside the session is not listed as a session.
            Assert.True(File.Exists(DataLog.ConvertToCSV(path)));
            Assert.Single(save.ReadLogSessionFiles("SST4-01"));
            Assert.Empty(save.ReadCertificateFiles("SST4-01"));
        }
    }
}
