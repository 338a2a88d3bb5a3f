/*
 * Runs the final enforcer setup page: it edits the EnforcerConfig from page 1, reads the
 * enforcer's serial number over USB and registers the reader. Open starts a 500 ms timer that
 * blinks ShowConnectPrompt and, while USB is connected, queues serial-number requests. The reply
 * handler writes the number into Config and clears _running, which stops the timer, as Close also
 * does. Save stores the config and, if UseCloud is true, sends a mode 2 registration with that
 * serial number. Otherwise, or on a Success reply, ConfirmEnforcerMode sets mode 2, starts the
 * enforcer ping, shows HomeView and backs up the database.
 */
using System;

using Xamarin.Forms;

using Compliance.Data;
using Compliance.Views.InstallViews;
using Compliance.Views.Enforcer;

using UIBits;
using Compliance.Popups;
using ComplianceLib.Popups;

using Language.ResX;
using Xamarin.Essentials;
using ComplianceData;

namespace Compliance.ViewModels.InstallViewModels
{
    public class EnforcerPage2ViewModel : BaseViewModel
    {
        public Command Save { get; set; }

        EnforcerConfig _Config;
        bool _ServerValid;

        public EnforcerPage2ViewModel()
        {
            this.Back = new Command(async () =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<EnforcerPage1>(), Config, false);
            });

            this.Save = new Command(async () => 
            {
                // The config is saved before the cloud step, so the local settings, including any
                // serial number already read, persist whatever registration returns.
                await Config.Save();

                // Save to cloud
                if (Config.UseCloud == true)
                {
                    ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
                    ComplianceCloud.Globals.ServerURL = Config.ServerURL;

                    ComplianceCloud.ReaderRegisterData registerData = new ComplianceCloud.ReaderRegisterData();
                    registerData.Location = Config.StationName;
                    registerData.RealTimeURL = Config.ServerURL;
                    registerData.ModeID = 2;
                    registerData.UID = Config.DeviceUID;
                    registerData.SiteUID = Config.SiteUID;
                    // Taken from Config, which SerialNumber_MessageResponse updates when the
                    // enforcer answers; before an answer it holds the loaded or previously edited
                    // value.
                    registerData.EnforcerSerialNumbver = Config.EnforcerSerialNumber;
                    registerData.AddHash();

                    Communicator comms = Communicator.Send<ComplianceCloud.ReaderRegisterResponse>($"/Readers/RegisterReader", registerData, AppResources.RegisteringReader, AppResources.RegisteringReaderMessage);
                    comms.Done += Popup_Done;
                    comms.Canceled += Popup_Canceled;
                    comms.Show();
                }
                else
                {
                    ConfirmEnforcerMode();
                }
            });

            this.Exit = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
        }

        void Popup_Canceled(object sender, EventArgs e)
        {
        }

        private async void Popup_Done(object sender, CommunicatorResponse e)
        {
            if (e.DidUserCancel)
            {
                return;
            }
            if (!string.IsNullOrEmpty(e.Error))
            {
                UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + e.Error);
            }
            else if (e.Data == null)
            {
                UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed);
            }
            else
            {
                var response = e.Data as ComplianceCloud.ReaderRegisterResponse;
                switch (response.ResponseCode)
                {
                    case ComplianceCloud.ReaderRegisterResponse.ResponseCodes.Success:

                        // The server's UID is saved again because the first Save ran before
                        // registration.
                        Config.DeviceUID = response.UID;
                        await Config.Save();

                        ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;
                        ConfirmEnforcerMode();
                        break;

                    case ComplianceCloud.ReaderRegisterResponse.ResponseCodes.Fail:

                        UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed);
                        break;

                    case ComplianceCloud.ReaderRegisterResponse.ResponseCodes.UnrecognisedUID:

                        UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + AppResources.UnrecognisedUID);
                        break;

                    case ComplianceCloud.ReaderRegisterResponse.ResponseCodes.UnrecognisedModeID:

                        UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + AppResources.UnrecognisedModeID);
                        break;
                }
            }
        }

        /// <summary>
        /// Mode 2 is written to both settings before PingEnforcer starts, and then HomeView is
        /// shown and the backup begins.
        /// </summary>
        async void ConfirmEnforcerMode()
        {
            Configuration config = new Configuration();
            await config.SetSetting(Configuration.SettingTypes.OperatingMode, 2);
            await ComplianceData.Globals.SetDeviceType(2);

            USBComms.PingEnforcer.Instance.Start();
            _pageContainer.LoadContent(PageFactory.Instance.GetView<HomeView>());
            Data.Database.Instance.BackupDatabase();
        }

        public EnforcerConfig Config
        {
            get => _Config;
            set
            {
                SetProperty(ref _Config, value);
            }
        }

        public bool ServerValid
        {
            get => _ServerValid;
            set
            {
                SetProperty(ref _ServerValid, value);
            }
        }

        public async override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            if (page_data == null)
            {
                Config = await EnforcerConfig.Load();
            }
            else
            {
                Config = page_data as EnforcerConfig;
            }
            base.Open(pageContainer, page_data);
            // The counter is local to this Open call and captured by the timer callback, so each
            // Open counts from zero and sends a request on the first tick that sees a connection.
            int _counter = 0;
            // _running is the timer's stop flag: the callback's return value keeps the timer
            // scheduled only while it is true.
            _running = true;
            // Xamarin.Forms runs this callback on the UI thread every 500 ms. Each tick flips
            // ShowConnectPrompt, so the prompt blinks with one change per half second.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 0, 0, 500), () => {
                ShowConnectPrompt = !ShowConnectPrompt;
                if (USBComms.Communicator.Instance.IsConnected && _counter == 0)
                {
                    RequestSerialNumber();
                    // Twenty ticks hold off the next request. With a connection at tick 1 and no
                    // reply, the counter runs from 20 down to 0 by tick 21, and the next request
                    // goes out at tick 22, 10.5 s later.
                    _counter = 20;
                }
                else if (_counter > 0)
                {
                    _counter--;
                }
                // Once _running is false the prompt is hidden, and the false return stops the
                // timer. The flip above still runs on that last tick, but this line overrides it.
                if (!_running)
                {
                    ShowConnectPrompt = false;
                }
                return _running;
            });
        }

        /// <summary>
        /// A new SerialNumber message is made for each request, and its handler is attached before
        /// the message is queued, so the reply cannot be missed.
        /// </summary>
        void RequestSerialNumber()
        {
            CommonComms.SerialNumber askSerialNumber = new CommonComms.SerialNumber();
            askSerialNumber.MessageResponse += SerialNumber_MessageResponse;
            USBComms.Communicator.Instance.QueueMessage(askSerialNumber);
        }

        void SerialNumber_MessageResponse(ComplianceInterfaces.ICommsMessage m)
        {
            m.MessageResponse -= SerialNumber_MessageResponse;

            // The work moves to the main thread, the thread the timer callback runs on, so
            // _running and Config change there and not on the thread that raised the response.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _running = false;
                Config.EnforcerSerialNumber = (m as CommonComms.SerialNumber).Setting;
            });
        }

        public override void Close()
        {
            base.Close();
            // If the page is left before a serial number arrives, this stops the prompt timer on
            // its next tick.
            _running = false;
        }

        bool _running;
        bool showConnectPrompt;
        public bool ShowConnectPrompt
        {
            get => showConnectPrompt;
            set
            {
                SetProperty(ref showConnectPrompt, value);
            }
        }
    }
}
