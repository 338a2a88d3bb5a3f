/*
 * Upgrader for the dock path, which reports itself available via dock and not via BLE. Its NFC
 * members return an empty list or success, abort and prepare do nothing, and StartUpgrade ends
 * every attempt at once.
 */
using System.Collections.Generic;
using ComplianceData;
using ComplianceInterfaces;

namespace PDMPRO.Upgrade
{
    public class NFCUpgrader : IDeviceUpgrader
    {
        public NFCUpgrader()
        {
        }

        public bool AvailableViaBLE => false;

        public bool AvailableViaDock => true;

        public void AbortUpgrade()
        {
        }

        public List<ICommsMessage> PrepareNFCMessages()
        {
            return new List<ICommsMessage>();
        }

        public bool NFCClosed(ICommsMessage failMessage, out string response)
        {
            response = "";
            return true;
        }

        public void PrepareUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
        }

        public void StartUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator deviceCommunicator)
        {
            // One report carries all the outcome: finished, failed and not abortable, with a fixed
            // stage text.
            progress.Progress(new UpgradeProgress() { Stage = "Not implemented", HasFailed = true, IsFinished = true, Abortable = false });
        }
    }
}
