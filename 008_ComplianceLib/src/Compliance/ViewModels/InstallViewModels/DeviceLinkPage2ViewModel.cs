/*
 * Runs the second device-link setup page. It edits the DeviceLinkConfig handed over from page 1,
 * or loads one, returns it on Back, and on Save stores it locally. When UseCloud is true it
 * registers the reader as mode 0, sending ServerURL as the real-time address, and waits for
 * Popup_Done. Otherwise it goes straight to ConfirmDeviceLinkMode, which a Success reply also
 * reaches. That method sets operating mode and device type to 0, shows HomeView and starts a
 * database backup.
 */
using System;

using Xamarin.Forms;

using Compliance.Data;
using Compliance.Views.InstallViews;
using Compliance.Views.DeviceLink;
using Compliance.Popups;
using ComplianceLib.Popups;

using UIBits;

using Language.ResX;

namespace Compliance.ViewModels.InstallViewModels
{
    public class DeviceLinkPage2ViewModel : BaseViewModel
    {
        public Command Save { get; set; }

        DeviceLinkConfig _Config;

        public DeviceLinkPage2ViewModel()
        {
            this.Back = new Command(async () =>
            {
                // Config goes back to page 1 as page data, so page 1 keeps this instance and its
                // unsaved edits instead of reloading.
                _pageContainer.LoadContent(PageFactory.Instance.GetView<DeviceLinkPage1>(), Config, false);
            });

            this.Save = new Command(async () =>
            {
                // The local save runs before the cloud branch, so the settings persist even when
                // registration fails or the user cancels.
                await Config.Save();
  
                // Save to cloud
                if (Config.UseCloud == true)
                {
                    ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
                    ComplianceCloud.Globals.ServerURL = Config.ServerURL;

                    ComplianceCloud.ReaderRegisterData registerData = new ComplianceCloud.ReaderRegisterData();
                    registerData.Location = Config.StationName;
                    // The same ServerURL is both stored in ComplianceCloud.Globals and sent to the
                    // server as RealTimeURL.
                    registerData.RealTimeURL = Config.ServerURL;
                    // Mode 0 matches the operating mode and device type that ConfirmDeviceLinkMode
                    // writes.
                    registerData.ModeID = 0;
                    registerData.UID = Config.DeviceUID;
                    registerData.SiteUID = Config.SiteUID;
                    registerData.AddHash();

                    Communicator comms = Communicator.Send<ComplianceCloud.ReaderRegisterResponse>($"/Readers/RegisterReader", registerData, AppResources.RegisteringReader, AppResources.RegisteringReaderMessage);
                    comms.Done += Popup_Done;
                    comms.Canceled += Popup_Canceled;
                    comms.Show();
                }
                else
                {
                    ConfirmDeviceLinkMode();
                }
            });

            this.Exit = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
        }

        /// <summary>
        /// This method cannot be awaited, so Save and Popup_Done continue as soon as they call it.
        /// Inside, both setting writes complete before navigation and the backup.
        /// </summary>
        async void ConfirmDeviceLinkMode()
        {
            Configuration config = new Configuration();
            await config.SetSetting(Configuration.SettingTypes.OperatingMode, 0);
            await ComplianceData.Globals.SetDeviceType(0);
            _pageContainer.LoadContent(PageFactory.Instance.GetView<HomeView>());
            Data.Database.Instance.BackupDatabase();
        }

        void Popup_Canceled(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A user cancel ends silently. A non-empty Error is appended to the failure message, and
        /// null Data gives the plain failure message. Only otherwise is the response code examined.
        /// </summary>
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

                        // The UID issued by the server replaces the local value and is saved a
                        // second time, since the first Save came before registration.
                        Config.DeviceUID = response.UID;
                        await Config.Save();

                        ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;
                        ConfirmDeviceLinkMode();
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

        public DeviceLinkConfig Config
        {
            get => _Config;
            set
            {
                SetProperty(ref _Config, value);
            }
        }

        public async override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            if (page_data == null)
            {
                // Null page data means the page was entered fresh, so the config is read from
                // storage. Otherwise the passed object is used, which becomes null if it is not a
                // DeviceLinkConfig.
                Config = await DeviceLinkConfig.Load();
            }
            else
            {
                Config = page_data as DeviceLinkConfig;
            }
            base.Open(pageContainer, page_data);
        }
    }
}
