/*
 * Firmware upgrade contract: PrepareUpgrade and StartUpgrade take the same upgrade info, transfer
 * method, progress listener and communicator, and AbortUpgrade stops it. NFCClosed receives the
 * failed message and returns response text.
 */
using System.Collections.Generic;

namespace ComplianceInterfaces
{
    public enum UpgradeMethods
    {
        BLE,
        Dock
    }

    // For Upgrade to a Device.
    public interface IDeviceUpgrader
    {
        void StartUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator);
        void PrepareUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator);
        void AbortUpgrade();
        bool AvailableViaBLE { get; }
        bool AvailableViaDock { get; }

        List<ICommsMessage> PrepareNFCMessages();
        bool NFCClosed(ICommsMessage failMessage, out string response);
    }
}
