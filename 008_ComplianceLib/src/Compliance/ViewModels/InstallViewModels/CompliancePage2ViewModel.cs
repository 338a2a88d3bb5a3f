/*
 * Runs the second compliance-mode setup page. It edits the ComplianceConfig that page 1 passes
 * along, or loads one when none is given, and hands it back on Back. Unlike page 1, Save here
 * registers with the cloud without checking UseCloud, and it sends Config.Location rather than
 * StationName. On a Success reply, Popup_Done stores the returned UID, sets operating mode and
 * device type to 1, shows HomeView and starts a database backup.
 */
using System;

using Xamarin.Forms;

using Compliance.Data;
using Compliance.Views.InstallViews;
using Compliance.Views.ComplianceMode;

using UIBits;

using Language.ResX;
using Compliance.Popups;
using ComplianceLib.Popups;

namespace Compliance.ViewModels.InstallViewModels
{
    public class CompliancePage2ViewModel : BaseViewModel
    {
        public Command Save { get; set; }

        ComplianceConfig _Config;

        public CompliancePage2ViewModel()
        {
            this.Back = new Command(async () =>
            {
                // Passing Config back lets page 1's Open reuse this instance instead of reloading
                // it, so the fields edited here survive the round trip.
                _pageContainer.LoadContent(PageFactory.Instance.GetView<CompliancePage1>(), Config, false);
            });

            this.Save = new Command(async () =>
            {
                // The config is saved locally before the request, so the settings are kept
                // whatever the registration outcome.
                await Config.Save();

                // Save to cloud
                ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
                ComplianceCloud.Globals.ServerURL = Config.ServerURL;

                ComplianceCloud.ReaderRegisterData registerData = new ComplianceCloud.ReaderRegisterData();
                registerData.Location = Config.Location;
                registerData.ModeID = 1;
                registerData.UID = Config.DeviceUID;
                registerData.SiteUID = Config.SiteUID;
                registerData.AddHash();

                Communicator comms = Communicator.Send<ComplianceCloud.ReaderRegisterResponse>($"/Readers/RegisterReader", registerData, AppResources.RegisteringReader, AppResources.RegisteringReaderMessage);
                comms.Done += Popup_Done;
                comms.Canceled += Popup_Canceled;
                comms.Show();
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
            // A user cancel returns with no alert. A non-empty Error is appended to the failure
            // text, and null Data gives the bare failure text. Only a present Data is read as a
            // ReaderRegisterResponse.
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

                        // The UID issued by the server overwrites the local one and forces a
                        // second save, because the first Save ran before that UID was known.
                        Config.DeviceUID = response.UID;
                        await Config.Save();

                        ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;

                        Configuration config = new Configuration();
                        // The mode writes are awaited, so both are done before HomeView is loaded
                        // and the backup begins.
                        await config.SetSetting(Configuration.SettingTypes.OperatingMode, 1);
                        await ComplianceData.Globals.SetDeviceType(1);
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<HomeView>());
                        Data.Database.Instance.BackupDatabase();
                        break;

                    case ComplianceCloud.ReaderRegisterResponse.ResponseCodes.Fail:

                        UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed);
                        break;

                    case ComplianceCloud.ReaderRegisterResponse.ResponseCodes.UnrecognisedUID:

                        UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + AppResources.UnrecognisedUID);
                        break;

                    // Response codes other than the four handled here fall through the switch with
                    // no alert and no navigation.
                    case ComplianceCloud.ReaderRegisterResponse.ResponseCodes.UnrecognisedModeID:

                        UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + AppResources.UnrecognisedModeID);
                        break;
                }
            }
        }

        public ComplianceConfig Config
        {
            get => _Config;
            set
            {
                SetProperty(ref _Config, value);
            }
        }

        public async override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            // Without page data the config is read from storage. With page data, Config is the
            // instance page 1 handed over, or null if the object is of another type.
            if (page_data == null)
            {
                Config = await ComplianceConfig.Load();
            }
            else
            {
                Config = page_data as ComplianceConfig;
            }
            base.Open(pageContainer, page_data);
        }
    }
}
