/*
 * Backs the firmware upgrade notes page. It shows the release-notes PDF from the upgrade's folder,
 * or an embedded placeholder PDF when there is none, and decides from the upgrade's device type
 * whether the upgrade may proceed. Upgrades whose type has a low byte of 128 follow an Enforcer
 * path: Open queues USB requests for its version and serial number, and their answers are set on
 * the main thread. Other upgrades are matched to a known device and its upgrader, over BLE or the
 * dock. Open subscribes to BLE connection changes and replaces the PDF stream; Close unsubscribes
 * and disposes the stream, so Open and Close must be paired.
 */
using System;
using System.IO;
using System.Linq;
using ComplianceData;
using ComplianceInterfaces;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.Upgrader {
    public class UpgradeNotes : Compliance.ViewModels.BaseViewWithBackAndNFC {
        private UpgradeModel _upgrade;
        private string _EnforcerVersion;
        private string _EnforcerSerialNumber;
        private bool _IsEnforcerUpgrade;
        private bool _IsConnected;
        /// <summary>
        /// Owned by this view model: it is disposed before being replaced in Open and again in
        /// Close.
        /// </summary>
        private Stream _pdfDocumentStream;

        #region "Commands"

        public Command Upgrade { get; set; }

        #endregion

        #region "Constructor / Destructor"

        public UpgradeNotes() {
            Title = Language.ResX.AppResources.Firmware_update;
            // The placeholder PDF is loaded at construction so the viewer has a document before
            // Open runs.
            PdfDocumentStream = GetType().Assembly.GetManifestResourceStream("ComplianceLib.Assets.NoReleaseNotes.pdf");

            Exit = new Command(() => {
                LoadHomeView();
            });
            Back = new Command(() => {
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Upgrader.UpgradeList>(), null, false);
            });

            Upgrade = new Command(() => {
                // Only the low byte of the type is tested. Example: 0x0180 & 0xff gives 128 and
                // takes the Enforcer path, which proceeds only when the app is running as
                // Enforcer.
                if ((_upgrade.Info.DeviceType & 0xff) == 128) {
                    if (!Globals.IsEnforcer) {
                        Compliance.Popups.UserAlerts.AlertUser("Upgrade for Enforcer not supported!");
                        return;
                    }
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Upgrader.FirmwareUpgrade>(), _upgrade, false);
                    return;
                }

                // Other upgrades need a registered device with exactly the same DeviceType and a
                // non-null Upgrader. Each failed check shows an alert and stops.
                IDevice device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => f.DeviceType == _upgrade.Info.DeviceType);
                if (device == null) {
                    Compliance.Popups.UserAlerts.AlertUser("Upgrade for unknown device!");
                    return;
                }
                if (device.Upgrader == null) {
                    Compliance.Popups.UserAlerts.AlertUser(string.Format(Language.ResX.AppResources.UpgradeNotImplementedFor, device.Name));
                    return;
                }
                // A BLE upgrade needs the upgrader to support BLE and a device to be connected
                // now; otherwise the user is told a device is needed. A dock upgrade only needs
                // dock support.
                if (_upgrade.UpgradeViaBLE) {
                    if (!device.Upgrader.AvailableViaBLE) {
                        Compliance.Popups.UserAlerts.AlertUser(string.Format(Language.ResX.AppResources.UpgradeViaBLENotAvailableFor, device.Name));
                        return;
                    }
                    if (BLEComms.Helper.IsConnected) {
                        _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Upgrader.FirmwareUpgrade>(), _upgrade, false);
                        return;
                    }
                    Compliance.Popups.UserAlerts.AlertUser(Language.ResX.AppResources.DeviceNeededForBLEUpdate);
                } else {
                    if (!device.Upgrader.AvailableViaDock) {
                        Compliance.Popups.UserAlerts.AlertUser(string.Format(Language.ResX.AppResources.UpgradeViaDockNotAvailableFor, device.Name));
                        return;
                    }
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Upgrader.FirmwareUpgrade>(), _upgrade, false);
                }
            });
        }

        #endregion

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data) {
            base.Open(pageContainer, page_data);
            _upgrade = (UpgradeModel)page_data;

            // Release notes are looked for as releasenotes.pdf inside the upgrade's root path.
            string file = Path.Combine(_upgrade.Info.RootPath, "releasenotes.pdf");
            // The old stream is disposed before a new one is opened, so each Open leaves only one
            // stream open.
            _pdfDocumentStream?.Dispose();
            if (File.Exists(file)) {
                PdfDocumentStream = new FileStream(file, FileMode.Open);
            } else {
                PdfDocumentStream = GetType().Assembly.GetManifestResourceStream("ComplianceLib.Assets.NoReleaseNotes.pdf");
            }
            // For Enforcer upgrades, version and serial requests are queued on the USB
            // communicator. Their handlers fill EnforcerVersion and EnforcerSerialNumber when the
            // replies arrive.
            if ((_upgrade.Info.DeviceType & 0xff) == 128) {
                IsEnforcerUpgrade = true;
                var msg1 = new CommonComms.VersionNumbers();
                msg1.MessageResponse += VersionNumbers_MessageResponse;
                USBComms.Communicator.Instance.QueueMessage(msg1);

                var msg2 = new CommonComms.SerialNumber() { Sending = false };
                msg2.MessageResponse += SerialNumber_MessageResponse;
                USBComms.Communicator.Instance.QueueMessage(msg2);
            } else {
                IsEnforcerUpgrade = false;
            }
            // The current BLE state is taken first and then kept up to date by the event, which
            // Close unsubscribes from.
            IsConnected = BLEComms.Helper.IsConnected;
            BLEComms.Helper.ConnectionStatusChanged += Helper_ConnectionStatusChanged;
            // An empty name refreshes all bindings, including the computed Upgrade and Connected
            // properties.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Each handler detaches itself on the first reply, then sets the bound property on the
        /// main thread, since replies may arrive on another thread.
        /// </summary>
        private void SerialNumber_MessageResponse(ICommsMessage m) {
            m.MessageResponse -= SerialNumber_MessageResponse;
            MainThread.BeginInvokeOnMainThread(() => {
                CommonComms.SerialNumber msg = m as CommonComms.SerialNumber;
                EnforcerSerialNumber = msg.Setting;
            });
        }

        private void VersionNumbers_MessageResponse(ICommsMessage m) {
            m.MessageResponse -= VersionNumbers_MessageResponse;
            MainThread.BeginInvokeOnMainThread(() => {
                CommonComms.VersionNumbers msg = m as CommonComms.VersionNumbers;
                EnforcerVersion = msg.Firmware;
            });
        }

        public string EnforcerVersion { get => _EnforcerVersion; set => SetProperty(ref _EnforcerVersion, value); }
        public string EnforcerSerialNumber { get => _EnforcerSerialNumber; set => SetProperty(ref _EnforcerSerialNumber, value); }

        /// <summary>
        /// The Connected* properties read BLEComms.Helper.ConnectedDevice directly and store
        /// nothing, so each is announced again when the connection state changes.
        /// </summary>
        private void Helper_ConnectionStatusChanged(bool connected) {
            MainThread.BeginInvokeOnMainThread(() => {
                IsConnected = connected;
                OnPropertyChanged(nameof(ConnectedSerialNumber));
                OnPropertyChanged(nameof(ConnectedDeviceName));
                OnPropertyChanged(nameof(ConnectedName));
                OnPropertyChanged(nameof(ConnectedVersion));
            });
        }

        public override void Close() {
            base.Close();
            BLEComms.Helper.ConnectionStatusChanged -= Helper_ConnectionStatusChanged;
            _pdfDocumentStream?.Dispose();
        }
        public bool IsEnforcerUpgrade { get => _IsEnforcerUpgrade; set => SetProperty(ref _IsEnforcerUpgrade, value); }
        public Compliance.Data.BLEDevice ConnectedDevice { get => BLEComms.Helper.ConnectedDevice; }
        public string ConnectedDeviceName { get => ConnectedDevice == null ? "" : ConnectedDevice.DeviceName; }
        public string ConnectedName { get => ConnectedDevice == null ? "" : ConnectedDevice.Name; }
        public string ConnectedSerialNumber { get => ConnectedDevice == null ? "" : ConnectedDevice.SerialNumber; }
        public string ConnectedVersion { get => ConnectedDevice == null ? "" : ConnectedDevice.Version; }
        /// <summary>
        /// Reads false during an Enforcer upgrade whatever the BLE state, because that path talks
        /// to the Enforcer over USB.
        /// </summary>
        public bool IsConnected { get => _IsConnected && !IsEnforcerUpgrade; set => SetProperty(ref _IsConnected, value); }
        public string UpgradeDevice { get => _upgrade == null ? "" : _upgrade.DeviceName; }
        public string UpgradeVersion { get => _upgrade == null ? "" : _upgrade.Version; }

        public Stream PdfDocumentStream {
            get { return _pdfDocumentStream; }
            set {
                SetProperty(ref _pdfDocumentStream, value);
            }
        }
    }
}
