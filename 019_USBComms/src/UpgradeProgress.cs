using ComplianceInterfaces;

namespace USBComms
{
    // Required to implement the ComplianceInterfaces.IUpgradeProgress interface
    // Just a container for the fields of the interface
    public class UpgradeProgress : IUpgradeProgress
    {
        public UpgradeProgress()
        {
        }

        // implement interface items
        public string Stage { get; set; }
        /// <summary>
        /// Whether the UI may offer an abort at this stage.
        /// </summary>
        public bool Abortable { get; set; }
        /// <summary>
        /// Holds a value from 0 to 1, not 0 to 100.
        /// </summary>
        public double Percent { get; set; }
        public bool IsFinished { get; set; }
        public bool HasFailed { get; set; }
        public bool Disconnect { get; set; }
    }
}
