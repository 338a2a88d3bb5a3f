/*
 * Progress snapshot for an upgrade, with stage text, percent and state flags, given to a listener
 * whose Progress returns a bool.
 */
using System;

namespace ComplianceInterfaces
{
    public interface IUpgradeProgress
    {
        string Stage { get; }
        bool Abortable { get; }
        double Percent { get; }
        bool IsFinished { get; }
        bool HasFailed { get; }
        bool Disconnect { get; }
    }

    public interface IUpgradeProgressListener
    {
        bool Progress(IUpgradeProgress progress);
        void StartNFC();
    }
}
