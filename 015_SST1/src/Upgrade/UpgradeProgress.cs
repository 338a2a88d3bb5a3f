/*
 * Plain holder for one progress report handed to an IUpgradeProgressListener, with no logic of its
 * own.
 */
using ComplianceInterfaces;

namespace SST1.Upgrade
{
    public class UpgradeProgress : IUpgradeProgress
    {
        #region IUpgradeProgress implementation

        public UpgradeProgress()
        {
        }
        public string Stage { get; set; }

        public bool Abortable { get; set; }

        public double Percent { get; set; }

        public bool IsFinished { get; set; }

        public bool HasFailed { get; set; }

        public bool Disconnect { get; set; }
        #endregion
    }
}
