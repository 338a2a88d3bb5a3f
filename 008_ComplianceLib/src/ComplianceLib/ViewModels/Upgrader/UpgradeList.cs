/*
 * Lists the firmware upgrades that can be applied and opens the notes page for the one the user
 * picks. Open first processes any newly downloaded upgrade files behind a busy popup, or skips
 * that when there are none. It then asks a connected BLE device for its firmware version and
 * builds the dock, BLE and, for enforcer users only, USB lists from the stored UpgradeInfo records
 * of each factory device. The version request subscribes to communicator events that are removed
 * on the first incoming message or timeout, and again in Close. Connection changes clear the shown
 * version and request it again once connected.
 */
using Compliance;
using Compliance.Data;
using Compliance.Popups;
using Compliance.ViewModels;
using CommonComms;
using ComplianceDebug;
using ComplianceInterfaces;
using DeviceFactory;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using BLEComms;
using Xamarin.Essentials;

namespace ComplianceLib.ViewModels.Upgrader
{
    public class UpgradeList: BaseViewWithBackModel
    {
        string _ConnectedVersion;
        bool _IsConnected;

        /// <summary>
        /// The version request currently in flight; each RequestVersionNumber call replaces it with
        /// a new one.
        /// </summary>
        VersionNumbers _vn;

        /// <summary>
        /// Set by the first non-null selection in any of the three lists and reset only in Open, so
        /// one selection per visit leads to navigation.
        /// </summary>
        bool _selecting = false;

        UpgradeModel _SelectedUpgradeViaDock;
        UpgradeModel _SelectedUpgradeViaBLE;
        UpgradeModel _SelectedUpgradeViaUSB;
        List<UpgradeModel> _UpgradesViaDock;
        List<UpgradeModel> _UpgradesViaBLE;
        List<UpgradeModel> _UpgradesViaUSB;
        bool _ShowEnforcer;

        public UpgradeList()
        {
            Title = Language.ResX.AppResources.Firmware_update;

            Exit = new Command(() =>
            {
                LoadHomeView(true);
            });

            Back = new Command(() =>
            {
                LoadHomeView(false);
                List<Menu.MenuItem> menuItems = Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<Views.Menu.MenuView>(), menuItems);
            });
        }

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            _selecting = false;
            IsConnected = Helper.IsConnected;
            Helper.ConnectionStatusChanged += Helper_ConnectionStatusChanged;

            Upgrades.UpgradeHelper uh = new Upgrades.UpgradeHelper();
            // Both branches end in the same refresh. On the busy path it runs in the second
            // callback after the downloads folder is processed; the third callback only clears
            // IsBusy.
            if (uh.CountFilesToProcess() > 0)
            {
                IsBusy = true;
                ComplianceLib.Popups.Busy.ShowBusy(Language.ResX.AppResources.Firmware_update, "Processing new upgrade files",
                    async (object obj, IProgress<double> prog) =>
                    {
                        await uh.ProcessDownloadsFolder(prog);
                        Log.Debug("Back from processing");
                        return true;
                    },
                    (object obj) =>
                    {
                        Log.Debug("Finished");
                        IsBusy = false;
                        this.RequestVersionNumber();
                        FillUpgrades();
                        OnPropertyChanged("ConnectedSerialNumber");
                        OnPropertyChanged("ConnectedDeviceName");
                        OnPropertyChanged("ConnectedName");
                    },
                    (object obj) =>
                    {
                        IsBusy = false;
                    },
                    this);
            }
            else
            {
                RequestVersionNumber();
                FillUpgrades();
                OnPropertyChanged("ConnectedSerialNumber");
                OnPropertyChanged("ConnectedDeviceName");
                OnPropertyChanged("ConnectedName");
            }
        }

        private void Helper_ConnectionStatusChanged(bool connected)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                IsConnected = connected;
                // Cleared on every status change so a version from an earlier device is not shown;
                // it is requested again below when connected.
                ConnectedVersion = "";
                OnPropertyChanged("ConnectedSerialNumber");
                OnPropertyChanged("ConnectedDeviceName");
                OnPropertyChanged("ConnectedName");

                if (IsConnected)
                {
                    RequestVersionNumber();
                }
            });
        }

        public override void Close()
        {
            base.Close();
            // Also removes the communicator handlers in case a version request is still waiting
            // for a reply when the page closes.
            Helper.ConnectionStatusChanged -= Helper_ConnectionStatusChanged;
            BLEComms.Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            BLEComms.Communicator.Instance.IncomingMessage -= Instance_IncomingMessage;
        }

        public Compliance.Data.BLEDevice ConnectedDevice => BLEComms.Helper.ConnectedDevice;
        public string ConnectedDeviceName => ConnectedDevice == null ? "" : ConnectedDevice.DeviceName;
        public string ConnectedName => ConnectedDevice == null ? "" : ConnectedDevice.Name;
        public string ConnectedSerialNumber => ConnectedDevice == null ? "" : ConnectedDevice.SerialNumber;
        public string ConnectedVersion
        {
            get => _ConnectedVersion;
            set => SetProperty(ref _ConnectedVersion, value);
        }
        public bool IsConnected
        {
            get => _IsConnected;
            set => SetProperty(ref _IsConnected, value);
        }

        /// <summary>
        /// Does nothing without a BLE connection. Each call adds both communicator handlers and a
        /// response handler on a new VersionNumbers message before queueing it.
        /// </summary>
        void RequestVersionNumber()
        {
            if (BLEComms.Helper.IsConnected)
            {
                _vn = new CommonComms.VersionNumbers();
                _vn.MessageResponse += _vn_MessageResponse;
                BLEComms.Communicator.Instance.MessageTimeout += Instance_MessageTimeout;
                BLEComms.Communicator.Instance.IncomingMessage += Instance_IncomingMessage;
                BLEComms.Communicator.Instance.QueueMessage(_vn);
            }
        }

        /// <summary>
        /// Any incoming message, not only the version reply, ends the wait and removes both
        /// communicator handlers; the reply itself is handled by _vn_MessageResponse.
        /// </summary>
        private void Instance_IncomingMessage(ICommsMessage m)
        {
            BLEComms.Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            BLEComms.Communicator.Instance.IncomingMessage -= Instance_IncomingMessage;
        }

        private void Instance_MessageTimeout(ICommsMessage m)
        {
            BLEComms.Communicator.Instance.MessageTimeout -= Instance_MessageTimeout;
            BLEComms.Communicator.Instance.IncomingMessage -= Instance_IncomingMessage;
        }

        /// <summary>
        /// Unhooks itself from the message that answered. The firmware string is then copied to
        /// ConnectedVersion and onto the connected device on the main thread.
        /// </summary>
        private void _vn_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= _vn_MessageResponse;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ConnectedVersion = (m as VersionNumbers).Firmware;
                if (ConnectedDevice != null)
                {
                    ConnectedDevice.Version = ConnectedVersion;
                }
            });
        }

        /// <summary>
        /// SetProperty returns true only on a change, and clearing the selection to null is
        /// ignored. After a one-second delay the notes page is loaded with the model read from the
        /// field at the time the timer fires.
        /// </summary>
        public UpgradeModel SelectedUpgradeViaDock
        {
            get { return _SelectedUpgradeViaDock; }
            set
            {
                if (SetProperty(ref _SelectedUpgradeViaDock, value) && _SelectedUpgradeViaDock != null)
                {
                    if (_selecting) return;
                    _selecting = true;
                    Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                    {
                        _pageContainer.LoadContent(new Views.Upgrader.UpgradeNotes(),_SelectedUpgradeViaDock, false);
                        return false;
                    });
                }
            }
        }

        public UpgradeModel SelectedUpgradeViaBLE
        {
            get { return _SelectedUpgradeViaBLE; }
            set
            {
                if (SetProperty(ref _SelectedUpgradeViaBLE, value) && _SelectedUpgradeViaBLE != null)
                {
                    if (_selecting) return;
                    _selecting = true;
                    // The BLE list takes a copy, so the notes page gets the item chosen here even
                    // if the property changes during the delay.
                    UpgradeModel upg = _SelectedUpgradeViaBLE;
                    Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                    {
                        _pageContainer.LoadContent(new Views.Upgrader.UpgradeNotes(), upg, false);
                        return false;
                    });
                }
            }
        }

        public UpgradeModel SelectedUpgradeViaUSB
        {
            get { return _SelectedUpgradeViaUSB; }
            set
            {
                if (SetProperty(ref _SelectedUpgradeViaUSB, value) && _SelectedUpgradeViaUSB != null)
                {
                    if (_selecting) return;
                    _selecting = true;
                    Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                    {
                        _pageContainer.LoadContent(new Views.Upgrader.UpgradeNotes(), _SelectedUpgradeViaUSB, false);
                        return false;
                    });
                }
            }
        }

        public List<UpgradeModel> UpgradesViaDock => _UpgradesViaDock;
        public List<UpgradeModel> UpgradesViaBLE => _UpgradesViaBLE;
        public List<UpgradeModel> UpgradesViaUSB => _UpgradesViaUSB;

        /// <summary>
        /// Replaces the three lists with new instances and raises their change notifications only
        /// after every await has finished. Factory devices with no upgrader add nothing. One stored
        /// record can appear in both the dock list and, for a BLE device whose upgrader allows it,
        /// the BLE list.
        /// </summary>
        private async void FillUpgrades()
        {
            _UpgradesViaDock = new List<UpgradeModel>();
            _UpgradesViaBLE = new List<UpgradeModel>();
            _UpgradesViaUSB = new List<UpgradeModel>();

            foreach(IDevice dev in DeviceFactory.Factory.Instance.Devices)
            {
                List<UpgradeInfo> uis = await UpgradeInfo.GetItemsAsync(dev.DeviceType);
                foreach(UpgradeInfo ui in uis)
                {
                    if (dev.Upgrader != null)
                    {
                        if (dev.Upgrader.AvailableViaDock)
                        {
                            UpgradeModel um = new UpgradeModel();
                            um.Info = ui;
                            um.Version = ui.FirmwareVersion;
                            um.DeviceName = dev.NameForUpgrade;
                            // A PCB of "*" gives an empty label; any other value is shown with a
                            // prefix, so "B" becomes "Rev B".
                            if(!ui.PCB.Equals("*"))
                                um.PCB = "Rev " + ui.PCB;
                            else
                                um.PCB = "";
                            _UpgradesViaDock.Add(um);
                            Log.Debug("Adding DOCK upgrade " + um.Info.UpgradeVersion + " for " + um.Info.DeviceType.ToString("X4"));
                        }

                        if(dev.HasBLE && dev.Upgrader.AvailableViaBLE)
                        {
                            UpgradeModel um = new UpgradeModel();
                            um.Info = ui;
                            um.Version = ui.FirmwareVersion;
                            um.DeviceName = dev.NameForUpgrade;
                            // Only BLE entries set this flag, which FirmwareUpgrade uses to choose
                            // the BLE method over the dock.
                            um.UpgradeViaBLE = true;
                            if (!ui.PCB.Equals("*"))
                                um.PCB = "Rev " + ui.PCB;
                            else
                                um.PCB = "";
                            _UpgradesViaBLE.Add(um);
                            Log.Debug("Adding BLE upgrade " + um.Info.UpgradeVersion + " for " + um.Info.DeviceType.ToString("X4"));
                        }
                    }
                }
            }

            // Enforcer users also get USB entries read from records of types 0x0280 and 0x0180.
            // Both mask to 0x80 in their low byte, which FirmwareUpgrade.Open routes to the USB
            // upgrader.
            if (ComplianceData.Globals.IsEnforcer)
            {
                ShowEnforcer = true;
                foreach(Compliance.Data.UpgradeInfo ui in await UpgradeInfo.GetItemsAsync(0x0280))
                {
                    UpgradeModel um = new UpgradeModel();
                    um.Info = ui;
                    um.Version = ui.FirmwareVersion;
                    um.DeviceName = Language.ResX.AppResources.Enforcer;
                    if (!ui.PCB.Equals("*"))
                        um.PCB = "Rev " + ui.PCB;
                    else
                         um.PCB = "";
                    _UpgradesViaUSB.Add(um);
                }

                foreach(Compliance.Data.UpgradeInfo ui in await UpgradeInfo.GetItemsAsync(0x0180))
                {
                    {
                        UpgradeModel um = new UpgradeModel();
                        um.Info = ui;
                        um.Version = ui.FirmwareVersion;
                        um.DeviceName = Language.ResX.AppResources.Enforcer;
                        if (!ui.PCB.Equals("*"))
                            um.PCB = "Rev " + ui.PCB;
                        else
                            um.PCB = "";
                        _UpgradesViaUSB.Add(um);
                    }
                }

                // The USB list is announced only in this branch; for other users it is left as a
                // new empty list with no notification.
                OnPropertyChanged("UpgradesViaUSB");
            }
            else
            {
                ShowEnforcer = false;
            }
            OnPropertyChanged("ShowEnforcer");
            OnPropertyChanged("UpgradesViaBLE");
            OnPropertyChanged("UpgradesViaDock");
        }

        /// <summary>
        /// The setter raises no change notification, so FillUpgrades raises ShowEnforcer itself
        /// after setting it.
        /// </summary>
        public bool ShowEnforcer
        {
            get { return _ShowEnforcer; }
            set { _ShowEnforcer = value; }
        }
    }

    /// <summary>
    /// The item shown in each list, and the payload passed to the notes page on selection;
    /// FirmwareUpgrade.Open expects this same type as its page data.
    /// </summary>
    public class UpgradeModel
    {
        public UpgradeInfo Info { get; set; }
        public string DeviceName { get; set; }
        public string Version { get; set; }
        public bool UpgradeViaBLE { get; set; }
        public string PCB { get; set; }
    }
}
