/*
 * Drives one firmware upgrade chosen on the upgrade list, which arrives as an UpgradeModel in
 * Open's page data. Open picks the upgrader, which is the USB upgrader for device types whose low
 * byte is 0x80 and otherwise the upgrader of the matching factory device, then calls
 * PrepareUpgrade. Start calls StartUpgrade with the same dock-or-BLE method. The upgrader reports
 * back through Progress, which updates the bound text, percent and button states on the main
 * thread. Connection changes from Helper gate Start between Open, which subscribes, and Close,
 * which unsubscribes; every command relies on _upgrader set in Open.
 */
using Compliance.Popups;
using Compliance.ViewModels;
using ComplianceDebug;
using ComplianceInterfaces;
using DeviceFactory;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Compliance.Data;
using BLEComms;
using Xamarin.Essentials;

namespace ComplianceLib.ViewModels.Upgrader
{
    public class FirmwareUpgrade : BaseViewWithBackAndNFC, IUpgradeProgressListener
    {
        UpgradeModel _upgrade;
        IDevice _device;
        IDeviceUpgrader _upgrader;
        /// <summary>
        /// Cleared in Close so the delayed return to the upgrade list after a finished upgrade does
        /// nothing once the page has been left.
        /// </summary>
        bool isOpen = false;
        /// <summary>
        /// Remembers a failed PrepareUpgrade so a later reconnect does not re-enable Start.
        /// </summary>
        bool _prepareFailed = false;

        bool _CanStart;
        bool _CanAbort;

        double _Percent;
        string _Action;
        string _Result;

        bool _IsConnected;

        public Command Start { get; set; }
        public Command Abort { get; set; }

        public FirmwareUpgrade()
        {
            Title = Language.ResX.AppResources.Firmware_update;

            // Back and Exit are disabled while IsBusy is set, which Progress keeps true until the
            // upgrader reports it has finished.
            Back = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.Upgrader.UpgradeList>(), null, false);
            },
            () =>
            {
                return !IsBusy;
            });

            Exit = new Command(() =>
            {
                LoadHomeView(true);
            },
            () =>
            {
                return !IsBusy;
            }
            );

            Start = new Command(() => 
            {
                // The screen is kept on for the whole upgrade; Progress, Abort and a failed start
                // turn it back off.
                DeviceDisplay.KeepScreenOn = true;
                try
                {
                    Action = "";
                    Result = "";
                    // The same method as PrepareUpgrade, chosen from the BLE flag.
                    _upgrader.StartUpgrade(_upgrade.Info, _upgrade.UpgradeViaBLE?UpgradeMethods.BLE:UpgradeMethods.Dock, this,BLEComms.Communicator.Instance);
                }
                catch (System.Exception ex)
                {
                    ComplianceDebug.Log.Debug("Failed to start upgrade " + ex.Message);
                    DeviceDisplay.KeepScreenOn = false;
                    Compliance.Popups.UserAlerts.AlertUserWait(ex.Message);
                }
            },
            () =>
            {
                // Start needs both an idle page and CanStart, which Open and the connection
                // handler clear when BLE is required but not connected or when preparation failed.
                return !IsBusy && CanStart;
            });

            Abort = new Command(() =>
            {
                _upgrader.AbortUpgrade();
                DeviceDisplay.KeepScreenOn = false;
            },
            () =>
            {
                return IsBusy && CanAbort;
            });

        }

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            isOpen = true;
            _upgrade = (UpgradeModel)page_data;
            // For example, types 0x0180 and 0x0280 both mask to 0x0080 and take the USB upgrader.
            // If no factory device has the type, _upgrader stays null, PrepareUpgrade below
            // throws, and the catch disables Start.
            if ((_upgrade.Info.DeviceType & 0x00ff) == 0x0080)
            {
                _upgrader = new USBComms.Upgrader();
                // Set only for the USB path; Close repeats the same type test to set it back to
                // false.
                USBComms.FaultMonitor.Instance.InhibitCommsFault = true;
            }
            else
            {
                _device = DeviceFactory.Factory.Instance.Devices.FirstOrDefault(f => (f.DeviceType == _upgrade.Info.DeviceType));
                _upgrader = _device?.Upgrader;
            }
            Action = "";
            Result = "";
            IsBusy = false;
            UpdateButtonEnables();
            Percent = 0;

            IsConnected = Helper.IsConnected;
            // Dock upgrades may start without a BLE connection; BLE upgrades may not.
            if(!IsConnected && _upgrade.UpgradeViaBLE)
            {
                CanStart = false;
            }
            else
            {
                CanStart = true;
            }

            CanAbort = true;

            _prepareFailed = false;
            try
            {
                _upgrader.PrepareUpgrade(_upgrade.Info, _upgrade.UpgradeViaBLE?UpgradeMethods.BLE:UpgradeMethods.Dock, this, Communicator.Instance);
            }
            catch (System.Exception ex)
            {
                ComplianceDebug.Log.Debug("Failed to prepare upgrade " + ex.Message);
                Compliance.Popups.UserAlerts.AlertUserWait(ex.Message);
                _prepareFailed = true;
                CanStart = false;
            }
            // Subscribed on each Open and removed in Close, so the two calls must stay paired or
            // the handler runs more than once.
            Helper.ConnectionStatusChanged += Helper_ConnectionStatusChanged;
            OnPropertyChanged(string.Empty);
        }

        public void StartNFC()
        {
            TapForNFC.Execute(null);
            
        }

        /// <summary>
        /// The upgrader is asked first. If it returns true its reason is shown to the user; a
        /// reason it returns without true is only logged. Otherwise the fail message gets its own
        /// popup, or a generic communication-failed alert is shown when there is none. The base
        /// handler runs in every case.
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            string failReason = "";
            if (_upgrader.NFCClosed(failMessage, out failReason))
            {
                Compliance.Popups.UserAlerts.AlertUserWait(failReason);
            }
            else if (!string.IsNullOrEmpty(failReason))
            {
                Log.Debug("NFCClosed upgrader response "+failReason);
            }
            else if (failMessage != null)
            {
                ComplianceLib.Popups.NFCFailPopup.Show(failMessage);
            }
            else
            {
                Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.DeviceCommunicationFailed);
            }
            base.NFCClosed(failMessage);
        }

        public override List<ICommsMessage> PrepareNFCMessages()
        {
            return _upgrader.PrepareNFCMessages();
        }
        void UpdateButtonEnables()
        {
            Start.ChangeCanExecute();
            Back.ChangeCanExecute();
            Exit.ChangeCanExecute();
            Abort.ChangeCanExecute();
        }

        /// <summary>
        /// The event may arrive off the UI thread, hence the main-thread dispatch. The Connected*
        /// names are raised by hand because those properties are computed from
        /// Helper.ConnectedDevice and have no setters of their own.
        /// </summary>
        private void Helper_ConnectionStatusChanged(bool connected)
        {
            MainThread.BeginInvokeOnMainThread(() => 
            {
                IsConnected = connected;
                OnPropertyChanged("ConnectedSerialNumber");
                OnPropertyChanged("ConnectedDeviceName");
                OnPropertyChanged("ConnectedName");
                OnPropertyChanged("ConnectedVersion");
                if(!IsConnected && _upgrade.UpgradeViaBLE)
                {
                    CanStart = false;
                }
                else
                {
                    // With a connection, or for a dock upgrade, Start comes back only if
                    // PrepareUpgrade succeeded.
                    CanStart = !_prepareFailed;
                }
            });
        }

        public override void Close()
        {
            isOpen = false;
            base.Close();
            if ((_upgrade.Info.DeviceType & 0x00ff) == 0x0080)
            {
                USBComms.FaultMonitor.Instance.InhibitCommsFault = false;
            }

            Helper.ConnectionStatusChanged -= Helper_ConnectionStatusChanged;
        }

        #region IUpgradeProgressListener
        /// <summary>
        /// The UI update is queued to the main thread and true is returned straight away, before it
        /// runs. A finished report shows the stage as the result; while running, the stage is shown
        /// as the current action. IsBusy follows IsFinished and gates all four commands through
        /// UpdateButtonEnables.
        /// </summary>
        public bool Progress(IUpgradeProgress progress)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (progress.IsFinished)
                {
                    Action = "";
                    Result = progress.Stage;
                    // Only a successful finish returns to the upgrade list, five seconds later; a
                    // failure stays on this page with its result shown.
                    if (!progress.HasFailed)
                        Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 5), () =>
                        {
                            if (isOpen)
                            {
                                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.Upgrader.UpgradeList>(), null, false);
                            }
                            // Returning false makes the timer fire only once.
                            return false;
                        });
                }
                else
                {
                    Action = progress.Stage;
                }
                Percent = progress.Percent;

                IsBusy = !progress.IsFinished;
                CanAbort = progress.Abortable;

                UpdateButtonEnables();

                if (!IsBusy)
                {
                    DeviceDisplay.KeepScreenOn = false;
                }

                // The upgrader can ask, through the progress report, for the BLE link to be
                // dropped.
                if(progress.Disconnect)
                {
                    Helper.Disconnect(true);
                }
            });
            return true;
        }

        #endregion

        #region Bindable Properties
        /// <summary>
        /// Start's CanExecute reads this value, so the setter refreshes the command enables on each
        /// change. CanAbort's setter does not, and relies on Progress calling UpdateButtonEnables
        /// itself.
        /// </summary>
        public bool CanStart
        {
            get => _CanStart;
            set
            {
                if (SetProperty(ref _CanStart, value))
                    UpdateButtonEnables();
            }
        }

        public bool CanAbort
        {
            get => _CanAbort;
            set => SetProperty(ref _CanAbort, value);
        }

        public double Percent
        {
            get => _Percent;
            set => SetProperty(ref _Percent, value);
        }

        public string Action
        {
            get => _Action;
            set => SetProperty(ref _Action, value);
        }

        public string Result
        {
            get => _Result;
            set => SetProperty(ref _Result, value);
        }

        /// <summary>
        /// These read as empty strings until Open supplies the model.
        /// </summary>
        public string UpgradeDevice => _upgrade == null ? "" : _upgrade.DeviceName;
        public string UpgradeVersion => _upgrade == null ? "" : _upgrade.Version;

        public Compliance.Data.BLEDevice ConnectedDevice => Helper.ConnectedDevice;
        public string ConnectedDeviceName => ConnectedDevice == null ? "" : ConnectedDevice.DeviceName;
        public string ConnectedName => ConnectedDevice == null ? "" : ConnectedDevice.Name;
        public string ConnectedSerialNumber => ConnectedDevice == null ? "" : ConnectedDevice.SerialNumber;
        public string ConnectedVersion => ConnectedDevice == null ? "" : ConnectedDevice.Version;
        
        public bool IsConnected
        {
            get => _IsConnected;
            set => SetProperty(ref _IsConnected, value);
        }
        #endregion
    }
}
