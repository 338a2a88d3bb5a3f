/*
 * Shows the outcome of a compliance scan for the current device and lets the user act on it.
 * Opening the view reads the device's cached snapshot and loads a reference copy of the device's
 * compliance settings to compare against. From these it sets bindable properties for the verdict,
 * its colour, calibration and bump due messages, and a health level. A red verdict flashes every
 * half second until confirmed, and some verdicts return to the home view after a few seconds. If
 * the user accepts the reference settings, Yes copies them into the device and starts an NFC
 * exchange. PrepareNFCMessages and the response handlers count the replies, NFCClosed compares
 * that count with the expected one to choose an alert, and Close logs the result and can ping it
 * to the cloud.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ComplianceInterfaces;
using Compliance;
using Compliance.ViewModels;
using ComplianceDebug;
using ComplianceData;
using CommonDevice;
using CommonComms;
using Xamarin.Forms;
using ComplianceLib.Popups;
using ComplianceLib.Views.Common;
using ComplianceLib.Views.CalAndBump;
using Language.ResX;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Events;
using Compliance.Data;
using ComplianceCloud;
using static CommonDevice.Globals;


namespace ComplianceLib.ViewModels.ComplianceModels
{
    public class ComplianceView : BaseViewWithBackAndNFC
    {
        /// <summary>
        /// Makes sure the reference settings are copied into the device at most once per opening.
        /// Open clears it, and Yes sets it.
        /// </summary>
        private bool _reference_settings_copied = false;
        /// <summary>
        /// Set by Confirm and by the closing of the settings-updated popup. It hides the confirm
        /// button, stops the flash timer, and is written to the event log as confirmed or not
        /// confirmed.
        /// </summary>
        private bool _confirmed = false;
        /// <summary>
        /// Cleared first in Close and set in SetupView. The auto-return timer and the flash timer
        /// both read it, so neither acts on a view that has closed.
        /// </summary>
        private bool _isOpen = false;

        private int _HealthLevel;
        /// <summary>
        /// Stops a second flash timer from starting when SetupView runs again in the same opening.
        /// Only Open clears it.
        /// </summary>
        private bool _flash_timer_running = false;
        /// <summary>
        /// Seconds to wait before going back to the home view. 0 means no automatic return.
        /// </summary>
        private int _show_time = 0;
        /// <summary>
        /// True only when every bit of the snapshot's 32-bit compliance word is set.
        /// </summary>
        private bool _compliant = false;
        private bool _alarm = false;
        private bool _NotCompliantSettings = false;
        /// <summary>
        /// A new instance of the current device's own type, filled with the stored compliance
        /// settings. It is the comparison baseline and the source that Yes copies from.
        /// </summary>
        private ComplianceInterfaces.IDevice reference_device;

        public Command Bump { get; set; }
        public Command Confirm { get; set; }
        public Command Yes { get; set; }
        public Command No { get; set; }

        /// <summary>
        /// Loads the icons and builds the commands. Exit and Back both go to the home view.
        /// </summary>
        public ComplianceView()
        {
            this.Title = AppResources.Compliance;
            TimerIcon = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.timer.png");
            HappyIcon = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.smiley.png");
            SadIcon = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.sad.png");
            BumpImage = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.Cal-gas.png");

            // Copies the reference settings on the first Yes only, then runs the NFC tap command
            // so the device can be written. A second Yes in the same opening just taps again.
            Yes = new Command(() =>
            {
                if (!_reference_settings_copied)
                {
                    CommonDevice.Globals.CurrentDevice.CopyComplianceSettings(reference_device);
                    _reference_settings_copied = true;
                }
                this.TapForNFC.Execute(null);
            });

            // Declines the settings update: hides the Yes/No prompt, replaces the settings message
            // with the snapshot-based reason, and offers the confirm button.
            No = new Command(() =>
            {
                NotCompliantSettings = false;
                ComplianceState = GetNonCompliantText();
                ShowConfirmButton = true;
            });

            this.Exit = new Command(() => {
                this.LoadHomeView(true);
            });

            this.Back = new Command(() =>
            {
                this.LoadHomeView(true);
            });

            // ShowConfirmButton's getter depends on _confirmed and its setter isn't called here,
            // so the change is raised by hand. The flash timer notices _confirmed on its next tick
            // and stops with the verdict visible.
            this.Confirm = new Command(() =>
            {
                _confirmed = true;
                OnPropertyChanged("ShowConfirmButton");
            });

            // Sets global state to user-level access with no factory or service access, and
            // records a bump (not factory) gas test. It then opens bottle selection only when at
            // least one gas bottle exists.
            this.Bump = new Command(async () =>
            {
                ComplianceData.Globals.AccessLevel = Password.PasswordUses.User;
                ComplianceData.Globals.IsFactoryAccess = false;
                ComplianceData.Globals.IsServiceAccess = false;
                CommonDevice.Globals.CurrentGasTest = new GasTestOperation { IsBump = true, IsFactory = false };
                if (await CheckGasBottlesDefined(AppResources.BumpTest))
                {
                    this._pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.CalAndBump.SelectGasBottle>(), this);
                }
            });
        }

        /// <summary>
        /// Returns false straight away when no gas bottles are stored. The yes/no alert is not
        /// awaited: one answer does nothing, the other opens the gas bottle editor. Returns true
        /// when one or more bottles exist.
        /// </summary>
        async Task<bool> CheckGasBottlesDefined(string title)
        {
            if (await GasBottle.CountAll() == 0)
            {
                UIBits.Controls.AlertPopup.ShowAlertYesNo(title, AppResources.NoGasBottlesDefined, 0, () => { }, () =>
                {
                    this._pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Common.GasBottleEditorView>(), this);
                });
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Clears _isOpen first so the pending timers stop acting. It then logs Compliant, or
        /// NotCompliant with the confirmation state. When a config exists with UseCloud on, it also
        /// sends a unit ping.
        /// </summary>
        public override void Close()
        {
            _isOpen = false;
            if (_compliant)
            {
                Compliance.Data.EventLog.AddEvent(CommonDevice.Globals.CurrentDevice, DateTime.Now.ToTimeStamp(), AppResources.Compliant, "", 0, true);
            }
            else
            {
                Compliance.Data.EventLog.AddEvent(CommonDevice.Globals.CurrentDevice, DateTime.Now.ToTimeStamp(), AppResources.NotCompliant, _confirmed ? AppResources.Confirmed : AppResources.NotConfirmed, 0, true);
            }
            if (ComplianceData.Globals.Config != null)
            {
                if (ComplianceData.Globals.Config.UseCloud)
                {
                    // The ping carries the compliance and alarm flags from the last setup, the
                    // reader's UID, and the device serial and user. UnitUID is sent empty.
                    ComplianceCloud.UnitPingData pingData = new ComplianceCloud.UnitPingData();
                    pingData.DeviceType = CurrentDevice.DeviceType;
                    pingData.DeviceModel = CurrentDevice.DeviceModel;
                    pingData.InAlarm = _alarm;
                    pingData.UnitUID = "";
                    pingData.InCompliance = _compliant;
                    pingData.ReaderUID = ComplianceData.Globals.Config.DeviceUID;
                    pingData.SerialNumber = CurrentDevice.SerialNumber;
                    pingData.User = User;
                    // The hash is added only after every field of the ping is filled.
                    pingData.AddHash();
                    ComplianceCloud.Communicator communicator = new ComplianceCloud.Communicator();
                    // Any exception from sending is swallowed, so closing the view always goes on
                    // to base.Close.
                    try
                    {
                        communicator.Send<ComplianceCloud.UnitPingResponse>("/Units/PingUnit", pingData);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            base.Close();
        }

        /// <summary>
        /// Resets the per-opening flags after the base open and before SetupView. That way the copy
        /// guard, the flash guard and the confirmation all start fresh each time the view is shown.
        /// </summary>
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            this._reference_settings_copied = false;
            _flash_timer_running = false;
            _confirmed = false;
            SetupView();
        }

        /// <summary>
        /// async void, so callers go on without waiting for it. ConfigureForAppType is itself async
        /// void and not awaited, so Station and Company may be filled in after the device
        /// properties.
        /// </summary>
        private async void SetupView()
        {

            ConfigureForAppType();
            // Set before the device is configured, so a screen closed meanwhile stays closed.
            _isOpen = true;
            await ConfigureForDevice();
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(String.Empty);
            // One-shot timer: it returns false, so it fires once. After _show_time seconds it goes
            // home only if the view is still open. For example, a compliant verdict sets 3 and an
            // incorrect-sensors verdict sets 7.
            if (_show_time > 0)
            {
                Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, _show_time), () =>
                {
                    if (_isOpen)
                    {
                        this.LoadHomeView(true);
                    }
                    return false;
                });
            }
        }

        /// <summary>
        /// Set in ConfigureForDevice as 10 minus the health total capped at 10. A total of 4 gives
        /// 6, and a total of 13 gives 0.
        /// </summary>
        public int HealthLevel
        {
            get { return _HealthLevel; }
            set { SetProperty(ref _HealthLevel, value); }
        }


        /// <summary>
        /// Picks one reason for non-compliance from the snapshot. A false flag marks a failed
        /// check, and flags are tested in a fixed priority order, so the first failure wins. For
        /// example, with Service and Alarms true and Calibration and BumpTest both false, the
        /// result is CalibrationExpired. If there is no snapshot, or no flag is false, the plain
        /// NotCompliant text is returned.
        /// </summary>
        private string GetNonCompliantText()
        {
            CommonComms.Snapshot0 snapshot;
            string result;


            snapshot = DeviceIdentification.GetDeviceMessage<CommonComms.Snapshot0>(CurrentDevice);

            result = AppResources.NotCompliant;
            if (snapshot == null)
            {
                return (result);
            }
            else
            {
                if (!snapshot.Compliance.Service)
                {
                    result = AppResources.ServiceRequired;
                }
                else if (!snapshot.Compliance.Alarms) // NB Comp bit is reversed to match old defined status
                {
                    result = AppResources.AlarmOccurred;
                }
                else if (!snapshot.Compliance.Calibration)
                {
                    result = AppResources.CalibrationExpired;
                }
                else if (!snapshot.Compliance.BumpTest)
                {
                    result = AppResources.BumpExpired;
                }
                else if (!snapshot.Compliance.CalibrationFailed)
                {
                    result = AppResources.CalibrationFailed;
                }
                else if (!snapshot.Compliance.BumpTestFailed)
                {
                    result = AppResources.BumpFailed;
                }
                else if (!snapshot.Compliance.BatteryVoltage)
                {
                    result = AppResources.BatteryVoltageTooLow;
                }
                else if (!snapshot.Compliance.BatteryState)
                {
                    result = AppResources.BatteryChargeTooLow;
                }
                else if (!snapshot.Compliance.Expired)
                {
                    result = AppResources.ComplianceScanTooLate;
                }
                else if (!snapshot.Compliance.BreatheTest)
                {
                    result = AppResources.BreatheTestExpired;
                }
                else if (!snapshot.Compliance.SelfTestFailed)
                {
                    result = AppResources.SelfTestFailed;
                }
                return (result);
            }
        }

        /// <summary>
        /// Builds every on-screen value from the device's cached messages, in order: the verdict,
        /// then the cal and bump messages, then health.
        /// </summary>
        private async Task ConfigureForDevice()
        {
            HealthVisible = CommonDevice.Globals.CurrentDevice.hasHealth;
            CommonComms.Snapshot0 snapshot = CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.Snapshot0>(CurrentDevice);
            // The user and location come from the snapshot. User is also sent in the cloud ping on
            // close.
            User = ((CommonComms.StringResponseMessage)snapshot.UserID).Setting;
            SiteID = ((CommonComms.StringResponseMessage)snapshot.Location).Setting;
            Log.Debug("Compliance: " + snapshot.Compliance.Compliance.ToString("X8"));
            NotCompliantSettings = false;
            // Starts as an exact match, so if the reference settings fail to load, only the
            // snapshot bits decide the verdict.
            ComplianceMatchResponse settings_compliance = new ComplianceMatchResponse { Response = ComplianceMatch.Exact_Match };
            // Created by reflection from the current device's runtime type, which needs a public
            // parameterless constructor. The model is copied before the stored settings are
            // loaded.
            reference_device = (IDevice)Activator.CreateInstance(CommonDevice.Globals.CurrentDevice.GetType());
            reference_device.DeviceModel = CommonDevice.Globals.CurrentDevice.DeviceModel;
            if (await reference_device.LoadComplianceSettings())
            {
                settings_compliance = CommonDevice.Globals.CurrentDevice.MatchComplianceSettings(reference_device);
            };
            // For example, 0xFFFFFFFF is compliant, while 0xFFFFFFDF is not because bit 0x20 is
            // clear.
            _compliant = ((snapshot.Compliance.Compliance == 0xffffffff));
            _alarm = ((snapshot.Compliance.Compliance & 0x20) == 0); // Compliance and Alarms bits are not the same sense, hence the test. Makes sense at firmware level normally shouldn't care about this - Alarms is really End of Life now.
            // Green verdict only when the settings match exactly and every compliance bit is set.
            // It shows no confirm button and goes home after 3 seconds.
            if (settings_compliance.Response == ComplianceMatch.Exact_Match && _compliant)
            {
                ComplianceState = AppResources.Compliant;
                ComplianceStateColour = (Color)Application.Current.Resources["WGGreen"];
                ShowConfirmButton = false;
                _show_time = 3;
                ShowCompliance = true;
            }
            else
            {
                if (settings_compliance.Response != ComplianceMatch.Exact_Match)
                {
                    // Relies on the order of ComplianceMatch values: below Exact_Match is treated
                    // as a sensor mismatch, above it as differing settings.
                    if (settings_compliance.Response < ComplianceMatch.Exact_Match)
                    {
                        ComplianceState = AppResources.IncorrectSensors;
                        ShowConfirmButton = true;
                        _show_time = 7;
                    }
                    else
                    {
                        ComplianceState = AppResources.SettingNotCompliant;
                        // When the difference can be resolved, the Yes/No update prompt is shown
                        // instead of the confirm button. _show_time is 0, so this verdict stays
                        // until the user acts.
                        NotCompliantSettings = settings_compliance.CanResolve;
                        ShowConfirmButton = !settings_compliance.CanResolve;
                        _show_time = 0;
                    }
                }
                else
                {
                    // Settings match but some compliance bit is clear, so the snapshot reason is
                    // shown.
                    ComplianceState = GetNonCompliantText();
                    ShowConfirmButton = true;
                    _show_time = 7;
                }
                ComplianceStateColour = (Color)Application.Current.Resources["WGRed"];
                // Every 500 ms the timer toggles ShowCompliance, which blanks and restores the
                // verdict and update texts. It keeps running while the view is open and
                // unconfirmed. After confirmation it leaves the verdict visible and stops.
                if (!_flash_timer_running)
                {
                    _flash_timer_running = true;
                    _confirmed = false;
                    Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 500), () =>
                    {
                        ShowCompliance = !ShowCompliance;
                        if (_confirmed)
                        {
                            ShowCompliance = true;
                        }
                        return (_isOpen && (!_confirmed));
                    });
                }
            }

            // Both start at MaxValue so that any sensor time is earlier. The loop keeps the oldest
            // calibration and bump times across all sensors.
            DateTime lastcal = DateTime.MaxValue;
            DateTime lastbump = DateTime.MaxValue;
            for (int sensor = 0; sensor < snapshot.NumberOfSensors; sensor++)
            {
                CommonComms.SensorConfig config = CommonDevice.SensorHelper.GetSlotCurrentSensor(CurrentDevice, sensor);
                DateTime c = DateTimeExtensions.TimeStampToDateTime(config.LastCalTime);
                DateTime b = DateTimeExtensions.TimeStampToDateTime(config.LastBumpTime);
                if (c < lastcal)
                {
                    lastcal = c;
                }
                if (b < lastbump)
                {
                    lastbump = b;
                }
            }
            CommonComms.ExpiryConfig expiry = CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.ExpiryConfig>(CurrentDevice);
            DateTime now = DateTime.Now;
            TimeSpan calSince = now - lastcal;
            TimeSpan bumpSince = now - lastbump;
            // A cleared calibration flag, or a cleared calibration-failed flag, means calibration
            // is needed whatever the dates say.
            if ((!snapshot.Compliance.Calibration) || (!snapshot.Compliance.CalibrationFailed))
            {
                CalMessage = AppResources.CalNeeded;
                ShowBumpButton = true;
            }
            else if (expiry.CalExpiryDays == 0)
            {
                CalMessage = "";
            }
            else if (calSince.TotalSeconds > expiry.CalExpiryDays * 86400)
            {
                CalMessage = AppResources.CalibrationExpired;
            }
            else
            {
                // Whole days left, truncated. With 30 expiry days and 27.5 days elapsed, 2.5
                // becomes 2, and with a warning of 7 this shows due in 2 days. With 29.6 days
                // elapsed, 0.4 becomes 0 and the message is due today.
                int days = (int)(((expiry.CalExpiryDays * 86400.0) - calSince.TotalSeconds) / 86400);
                if (days <= expiry.CalExpiryWarning)
                {
                    if (days < 1)
                    {
                        CalMessage = AppResources.CalDueToday;
                    }
                    else
                    {
                        CalMessage = string.Format(AppResources.CalibrationDue, days);
                    }
                }
                else
                {
                    CalMessage = "";
                }
            }
            // Same rules as for calibration, but every branch also sets ShowBumpButton, so this
            // block decides the button's final state.
            if ((!snapshot.Compliance.BumpTest) || (!snapshot.Compliance.BumpTestFailed))
            {
                BumpMessage = AppResources.BumpNeeded;
                ShowBumpButton = true;
            }
            else if (expiry.BumpExpiryDays == 0)
            {
                BumpMessage = "";
                ShowBumpButton = false;
            }
            else if (bumpSince.TotalSeconds > expiry.BumpExpiryDays * 86400)
            {
                BumpMessage = AppResources.BumpExpired;
                ShowBumpButton = true;
            }
            else
            {
                int days = (int)(((expiry.BumpExpiryDays * 86400.0) - bumpSince.TotalSeconds) / 86400);
                if (days <= expiry.BumpExpiryWarning)
                {
                    // Hours left decide the button. With 1 expiry day and 18 hours elapsed, 6
                    // hours remain: due today, and the button shows. With 10 hours elapsed, 14
                    // hours remain: due today, but no button.
                    int hours = (int)(((expiry.BumpExpiryDays * 86400.0) - bumpSince.TotalSeconds) / 3600);
                    if (days < 1)
                    {
                        BumpMessage = String.Format(AppResources.BumpDueToday);
                    }
                    else
                    {
                        BumpMessage = string.Format(AppResources.BumpDue, days);
                    }
                    ShowBumpButton = hours <= 8;
                }
                else
                {
                    BumpMessage = "";
                    ShowBumpButton = false;
                }
            }
            // The cal/bump panel is hidden only when both messages are empty.
            if (string.IsNullOrEmpty(CalMessage) && (string.IsNullOrEmpty(BumpMessage)))
            {
                ShowCalBump = false;
            }
            else
            {
                ShowCalBump = true;
            }

            // Colour, icon and message are fixed whatever the score. Only HealthLevel reflects the
            // provider's result.
            HealthColour = (Color)Application.Current.Resources["WGGreen"];
            HealthIcon = HappyIcon;
            HealthMessage = "to be defined";
            // The provider is pointed at the current device before any health figure is read.
            CurrentDevice.HealthProvider.Device = CurrentDevice;
            int total = CurrentDevice.HealthProvider.GetTotalHealth(false);
            if (total > 10)
            {
                total = 10;
            }
            HealthLevel = 10 - total;
            // Sends the capped total, the same value HealthLevel is derived from.
            SendHealthData(total);
        }

        /// <summary>
        /// Only runs when a config exists with UseCloud on. It reads each health figure from the
        /// provider and posts them with the current timestamp.
        /// </summary>
        private void SendHealthData(int total)
        {
            if (ComplianceData.Globals.Config != null)
            {
                if (ComplianceData.Globals.Config.UseCloud)
                {
                    ComplianceCloud.HealthData healthData = new ComplianceCloud.HealthData();
                    healthData.DeviceType = CurrentDevice.DeviceType;
                    healthData.DeviceModel = CurrentDevice.DeviceModel;
                    healthData.ReaderUID = ComplianceData.Globals.Config.DeviceUID;
                    healthData.SerialNumber = CurrentDevice.SerialNumber;
                    healthData.PCB = CurrentDevice.HealthProvider.GetPCBHealth();
                    healthData.Pump = CurrentDevice.HealthProvider.GetPumpHealth();
                    // Eight sensor slots, indices 0 to 7, are always read, whatever number of
                    // sensors the device has.
                    healthData.Sensor1 = CurrentDevice.HealthProvider.GetSensorHealth(0);
                    healthData.Sensor2 = CurrentDevice.HealthProvider.GetSensorHealth(1);
                    healthData.Sensor3 = CurrentDevice.HealthProvider.GetSensorHealth(2);
                    healthData.Sensor4 = CurrentDevice.HealthProvider.GetSensorHealth(3);
                    healthData.Sensor5 = CurrentDevice.HealthProvider.GetSensorHealth(4);
                    healthData.Sensor6 = CurrentDevice.HealthProvider.GetSensorHealth(5);
                    healthData.Sensor7 = CurrentDevice.HealthProvider.GetSensorHealth(6);
                    healthData.Sensor8 = CurrentDevice.HealthProvider.GetSensorHealth(7);
                    healthData.Total = total;
                    healthData.Age = CurrentDevice.HealthProvider.GetMonitorAgeHealth();
                    healthData.Battery = CurrentDevice.HealthProvider.GetBatteryHealth();
                    healthData.Bump = CurrentDevice.HealthProvider.GetBumpHealth();
                    healthData.Calibration = CurrentDevice.HealthProvider.GetCalibrationHealth(false);
                    healthData.TimeStamp = DateTime.Now.ToTimeStamp();
                    healthData.AddHash();
                    ComplianceCloud.Communicator communicator = new ComplianceCloud.Communicator();
                    // Send failures are swallowed, so a cloud error never stops ConfigureForDevice
                    // from finishing.
                    try
                    {
                        communicator.Send<ComplianceCloud.HealthResponse>("/Units/Health", healthData);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Bound flag for the Yes/No update-settings prompt. ConfigureForDevice and No set it.
        /// </summary>
        public bool NotCompliantSettings
        {
            get { return _NotCompliantSettings; }
            set { SetProperty(ref _NotCompliantSettings, value); }
        }

        private bool _ShowCompliance = false;
        /// <summary>
        /// ComplianceState and UpdateSettingMessage read this flag in their getters, so they are
        /// re-raised whenever SetProperty reports a real change.
        /// </summary>
        public bool ShowCompliance
        {
            get { return _ShowCompliance; }
            set { if (SetProperty(ref _ShowCompliance, value)) { OnPropertyChanged("ComplianceState"); OnPropertyChanged("UpdateSettingMessage"); } }
        }

        /// <summary>
        /// Stays false after confirmation, whatever value was last stored.
        /// </summary>
        public bool ShowConfirmButton
        {
            get { return (_ShowConfirmButton && (!_confirmed)); }
            set { SetProperty(ref _ShowConfirmButton, value); }
        }

        private bool _ShowConfirmButton = false;

        private string _HealthMessage;
        public string HealthMessage
        {
            get { return _HealthMessage; }
            set { SetProperty(ref _HealthMessage, value); }
        }

        public bool HealthVisible
        {
            get { return _HealthVisible; }
            set { SetProperty(ref _HealthVisible, value); ; }
        }

        private bool _HealthVisible = false;
        /// <summary>
        /// Fills Station and Company according to the global DeviceType: 0 reads the device link
        /// config, 1 reads the compliance config, whose Location becomes Company, and 2 clears
        /// both. Any other value leaves them unchanged.
        /// </summary>
        private async void ConfigureForAppType()
        {
            switch (ComplianceData.Globals.DeviceType)
            {
                case 0:
                    DeviceLinkConfig deviceLinkConfig = await DeviceLinkConfig.Load();
                    Station = deviceLinkConfig.StationName;
                    Company = deviceLinkConfig.CompanyName;
                    break;
                case 1:
                    Compliance.Data.ComplianceConfig complianceConfig = await Compliance.Data.ComplianceConfig.Load();
                    Station = complianceConfig.StationName;
                    Company = complianceConfig.Location;
                    break;
                case 2:
                    Station = "";
                    Company = "";
                    break;
            }
        }

        private bool _ShowBumpButton = false;
        public bool ShowBumpButton
        {
            get { return _ShowBumpButton; }
            set { SetProperty(ref _ShowBumpButton, value);  }
        }

        private string _BumpButtonText;
        public string BumpButtonText
        {
            get { return _BumpButtonText; }
            set { SetProperty(ref _BumpButtonText, value); }
        }

        private bool _ShowCalBump = false;
        public bool ShowCalBump
        {
            get { return _ShowCalBump; }
            set { SetProperty(ref _ShowCalBump, value); }
        }

        private string _CalMessage;
        public string CalMessage
        {
            get { return _CalMessage; }
            set { SetProperty(ref _CalMessage, value); }
        }

        private string _BumpMessage;
        public string BumpMessage
        {
            get { return _BumpMessage; }
            set { SetProperty(ref _BumpMessage, value); }
        }

        private ImageSource _HealthIcon;
        public ImageSource HealthIcon
        {
            get { return _HealthIcon; }
            set { SetProperty(ref _HealthIcon, value); }
        }

        private Color _HealthColour;
        public Color HealthColour
        {
            get { return _HealthColour; }
            set { SetProperty(ref _HealthColour, value); }
        }

        private ImageSource _BumpImage;
        public ImageSource BumpImage
        {
            get { return _BumpImage; }
            set { SetProperty(ref _BumpImage, value); }
        }

        private ImageSource _HappyIcon;
        public ImageSource HappyIcon
        {
            get { return _HappyIcon; }
            set { SetProperty(ref _HappyIcon, value); }
        }

        private ImageSource _SadIcon;
        public ImageSource SadIcon
        {
            get { return _SadIcon; }
            set { SetProperty(ref _SadIcon, value); }
        }

        private ImageSource _TimerIcon;
        public ImageSource TimerIcon
        {
            get { return _TimerIcon; }
            set { SetProperty(ref _TimerIcon, value); }
        }

        /// <summary>
        /// A single space when the verdict is blanked by the flash cycle, otherwise the
        /// update-setting text.
        /// </summary>
        public string UpdateSettingMessage
        {
            get
            {
                string result = " ";
                if (ShowCompliance)
                {
                    result = AppResources.UpdateSetting;
                }
                return (result);
            }
        }

        private string _ComplianceState;
        /// <summary>
        /// The setter always stores the text, but the getter returns a single space while
        /// ShowCompliance is false.
        /// </summary>
        public string ComplianceState
        {
            get
            {
                string result = " ";
                if (ShowCompliance)
                {
                    result = _ComplianceState;
                }
                return (result);
            }
            set { SetProperty(ref _ComplianceState, value); }
        }

        private Color _ComplianceStateColour;
        public Color ComplianceStateColour
        {
            get { return _ComplianceStateColour; }
            set { SetProperty(ref _ComplianceStateColour, value); }
        }

        private string _Station;
        public string Station
        {
            get { return _Station; }
            set { SetProperty(ref _Station, value); }
        }

        private string _Company;
        public string Company
        {
            get { return _Company; }
            set { SetProperty(ref _Company, value); }
        }

        private string _User;
        public string User
        {
            get { return _User; }
            set { SetProperty(ref _User, value); }
        }

        private string _SiteID;
        public string SiteID
        {
            get { return _SiteID; }
            set { SetProperty(ref _SiteID, value); }
        }





        /// <summary>
        /// Counters and results for one NFC exchange. PrepareNFCMessages resets them, the response
        /// handlers fill them in, and NFCClosed reads them.
        /// </summary>
        int _count_responses = 0;
        int _expected_responses = 0;
        bool _wrong_device = false; 
        string _device_serial;
        int _device_type = 0;

        /// <summary>
        /// Adds a device type request and then a serial number request to the base messages, so two
        /// replies are expected. Type comes first because the serial handler compares against
        /// _device_type, which the type handler sets.
        /// </summary>
        public override List<ICommsMessage> PrepareNFCMessages()
        {
            List<ICommsMessage> result = base.PrepareNFCMessages();
            _count_responses = 0;
            _expected_responses = 0;
            _wrong_device = false;

            CommonComms.DeviceType command1 = new CommonComms.DeviceType();
            command1.MessageResponse += Device_type_MessageResponse;
            result.Add(command1);
            _expected_responses = 1;

            CommonComms.SerialNumber command = new CommonComms.SerialNumber();
            command.MessageResponse += Device_serial_MessageResponse;
            result.Add(command);
            _expected_responses++;
            return (result);
        }

        /// <summary>
        /// Unsubscribes so it runs once per message. If the reported type and serial match the
        /// cached device, each pending sendable change becomes a follow-up: sensor configs are
        /// first read (Sending false) and other changes are written directly. Each follow-up raises
        /// the expected count. On a mismatch nothing is queued and the wrong-device flag is set.
        /// </summary>
        private void Device_serial_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_serial_MessageResponse;
            _count_responses++;
            _device_serial = ((StringResponseMessage)(m as CommonComms.SerialNumber)).Setting;
            Log.Debug("Got device serial response " + _device_serial);
            CommonComms.Snapshot0 snapshot = CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.Snapshot0>(CurrentDevice);
            if ((_device_type == CurrentDevice.DeviceType) && ((_device_serial.Equals(snapshot.SerialNumber.Setting))))
            {
                List<ISettingChanged> changes = CurrentDevice.Changes;
                foreach (ISettingChanged change in changes)
                {
                    if (change is SendableCommsMessage)
                    {
                        if (change is SensorConfig)
                        {
                            SensorConfig configRequest = new SensorConfig();
                            configRequest.Sending = false;
                            configRequest.SensorNumber = (change as SensorConfig).SensorNumber;
                            configRequest.SensorDefinition = (change as SensorConfig).SensorDefinition;
                            Log.Debug("Requesting Config for sensor " + configRequest.SensorNumber.ToString());
                            configRequest.MessageResponse += Comms_MessageResponse1;
                            m.FollowUpMessages.Add(configRequest);
                            _expected_responses++;
                        }
                        else
                        {
                            SendableCommsMessage scm = change as SendableCommsMessage;
                            scm.MessageResponse += Comms_MessageResponse;
                            scm.Sending = true;
                            m.FollowUpMessages.Add(scm);
                            _expected_responses++;
                        }
                    }
                }
            }
            else
            {
                _wrong_device = true;
            }
        }

        private void Device_type_MessageResponse(ICommsMessage m)
        {
            m.MessageResponse -= Device_type_MessageResponse;
            _count_responses++;
            Log.Debug("Got device type response " + (m as CommonComms.DeviceType).Device.ToString());
            _device_type = (m as CommonComms.DeviceType).Device;
        }

        /// <summary>
        /// Handles the read-back of a sensor config. It finds the pending change with the same
        /// sensor number. If the sensor type differs, it stamps the install time as now and the
        /// serial as "Unknown"; otherwise it keeps the device's install time and serial. The change
        /// is then queued as a write following the reply.
        /// </summary>
        private void Comms_MessageResponse1(ICommsMessage m)
        {
            Log.Debug("Got response " + m.GetType().ToString());
            m.MessageResponse -= Comms_MessageResponse1; // only once!
            _count_responses++;
            if (m is CommonComms.SensorConfig)
            {
                CommonComms.SensorConfig reply = m as CommonComms.SensorConfig;
                List<ISettingChanged> changes = CurrentDevice.Changes;
                foreach (ISettingChanged change in changes)
                {
                    if (change is CommonComms.SensorConfig)
                    {
                        CommonComms.SensorConfig important = change as CommonComms.SensorConfig;
                        if (important.SensorNumber == reply.SensorNumber)
                        {
                            Log.Debug("Updating Config for sensor " + important.SensorNumber.ToString());
                            if (reply.SensorType != important.SensorType)
                            {
                                important.InstallTime = DateTime.Now.ToTimeStamp();
                                important.SerialNumber = "Unknown";
                            }
                            else
                            {
                                important.InstallTime = reply.InstallTime;
                                important.SerialNumber = reply.SerialNumber;
                            }
                            important.Sending = true;
                            important.MessageResponse += Config_MessageResponse;
                            (m as CommonComms.SensorConfig).FollowUpMessages.Add(important);
                            _expected_responses++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts the final write of a sensor config so NFCClosed can see that the exchange
        /// finished.
        /// </summary>
        private void Config_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got Config response " + m.GetType().ToString());
            m.MessageResponse -= Config_MessageResponse;
            _count_responses++;
        }

        /// <summary>
        /// Counts the reply to a directly written setting change.
        /// </summary>
        private void Comms_MessageResponse(ICommsMessage m)
        {
            Log.Debug("Got response " + m.GetType().ToString());
            m.MessageResponse -= Comms_MessageResponse;
            _count_responses++;
        }

        /// <summary>
        /// Alerts are chosen in priority order: wrong device, then all expected replies received,
        /// then a reported failure, then a generic communication failure. For example, one
        /// non-sensor change expects 3 replies (type, serial, change), while one sensor change
        /// expects 4 (type, serial, read, write).
        /// </summary>
        public override void NFCClosed(ICommsMessage failMessage)
        {
            Log.Debug("NFCClosed");
            if (_wrong_device)
            {
                Compliance.Popups.UserAlerts.AlertUserWait(AppResources.WrongDevice);
            }
            else if ((_count_responses >= _expected_responses) && (_expected_responses > 1) )
            {
                // Subscribes before showing the 3-second alert so that its closing triggers the
                // view refresh.
                PopupNavigation.Instance.Popped += OnAlertPopupPopped;
                Compliance.Popups.UserAlerts.AlertUser(AppResources.SettingsUpdated, 3);
            }
            else if (failMessage != null)
            {
                NFCFailPopup.Show(failMessage);
            }
            else
            {
                Compliance.Popups.UserAlerts.AlertUserWait(AppResources.DeviceCommunicationFailed);
            }
            base.NFCClosed(failMessage);
        }

        /// <summary>
        /// Unsubscribes first so only one popup closing is handled. It then marks the result as
        /// confirmed and reruns SetupView, rebuilding the verdict from the device's current cached
        /// messages.
        /// </summary>
        private void OnAlertPopupPopped(object sender, PopupNavigationEventArgs e)
        {
            PopupNavigation.Instance.Popped -= OnAlertPopupPopped;
            _confirmed = true;
            SetupView();
        }

    }
}
