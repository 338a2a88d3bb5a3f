/*
 * Picks a concrete upgrader when the upgrade starts and forwards the abort and NFC calls to it.
 * PrepareUpgrade may record BLE as the method; StartUpgrade then creates a BLE or NFC upgrader and
 * hands it the same arguments. Before StartUpgrade, the forwarded calls find no upgrader and fall
 * back to defaults.
 */
using System.Collections.Generic;
using ComplianceInterfaces;

namespace PDMPRO.Upgrade
{
    public class Upgrader : IDeviceUpgrader
    {
        /// <summary>
        /// Null until StartUpgrade; each start replaces it with a new instance, so an abort reaches
        /// only the latest one.
        /// </summary>
        IDeviceUpgrader _upgrader;
        /// <summary>
        /// Dock unless PrepareUpgrade stores another method.
        /// </summary>
        UpgradeMethods _method = UpgradeMethods.Dock;

        public Upgrader()
        {
        }

        public bool AvailableViaBLE => true;

        public bool AvailableViaDock => false;

        public List<ICommsMessage> PrepareNFCMessages()
        {
            if(_upgrader != null)
            {
                return _upgrader.PrepareNFCMessages();
            }
            return new List<ICommsMessage>();
        }

        public bool NFCClosed(ICommsMessage failMessage, out string response)
        {
            response = "";
            if (_upgrader != null)
            {
                return _upgrader.NFCClosed(failMessage, out response);
            }
            // With no upgrader yet, this returns false, while both concrete upgraders return true.
            return false;
        }

        public void AbortUpgrade()
        {
            if(_upgrader != null)
            {
                _upgrader.AbortUpgrade();
            }
        }

        /// <summary>
        /// Keeps the method chosen here; callers pass their own method to StartUpgrade.
        /// </summary>
        public void PrepareUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
            _method = method;
        }

        public void StartUpgrade(IUpgradeInfo info, UpgradeMethods method, IUpgradeProgressListener progress, IDeviceCommunicator communicator)
        {
            // BLE, given here or in PrepareUpgrade, selects Bluetooth; every other method goes to
            // the NFC upgrader, which fails at once.
            if (method == UpgradeMethods.BLE || _method == UpgradeMethods.BLE)
            {
                _upgrader = new BLEUpgrader();
            }
            else
            {
                _upgrader = new NFCUpgrader();
            }
            _upgrader.StartUpgrade(info, method, progress, communicator);
        }
    }
}
