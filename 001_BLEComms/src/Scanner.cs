using Compliance.Data;
using Compliance.Definition;

namespace BLEComms
{
    public class Scanner
    {
        public Scanner()
        {
        }

        /// <summary>
        /// Does nothing yet, so resultHandler never receives ScanResult or ScanDone.
        /// </summary>
        public void ScanNow(object resultHandler)
        {
        }

        public void StopScan()
        {
        }
    }

    /// <summary>
    /// ScanResult is called per device found, ScanDone once at the end.
    /// </summary>
    public interface IScanResultHandler
    {
        void ScanResult(BLEDevice device);
        void ScanDone();
    }
}
