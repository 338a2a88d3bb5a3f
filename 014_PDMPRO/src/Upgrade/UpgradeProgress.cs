/*
 * Carries one progress report to a listener: stage text, a fraction in Percent, and finish,
 * failure, abort and disconnect flags.
 */
using ComplianceInterfaces;

namespace PDMPRO.Upgrade
{
    public class UpgradeProgress : IUpgradeProgress
    {
        public UpgradeProgress()
        {
        }

        public string Stage { get; set; }

        public bool Abortable { get; set; }

        public double Percent { get; set; }

        public bool IsFinished { get; set; }

        public bool HasFailed { get; set; }

        public bool Disconnect { get; set; }
    }
}
