/*
 * Runs the first compliance-mode setup page. Open either loads a ComplianceConfig from storage or
 * takes the one handed in, and Next passes that same object on to page 2. Save writes the config
 * locally first. When UseCloud is true it then registers the reader with the cloud through a
 * Communicator popup, whose result arrives in Popup_Done. The offline path and a Success reply
 * both end in ConfirmComplianceMode, which records mode 1, shows HomeView and starts a database
 * backup.
 */
using System;

using Xamarin.Forms;

using Compliance.Data;
using Compliance.Views.InstallViews;
using Compliance.Views.ComplianceMode;
using Compliance.Popups;
using ComplianceLib.Popups;

using UIBits;

using Language.ResX;

namespace Compliance.ViewModels.InstallViewModels
{
    public class CompliancePage1ViewModel : BaseViewModel
    {
        public Command Next { get; set; }
        public Command Save { get; set; }

        ComplianceConfig _Config;

        public CompliancePage1ViewModel()
        {
            this.Save = new Command(async () =>
            {
                // The local save runs before any network call, so the edited settings are kept
                // even if registration fails or is cancelled.
                await Config.Save();

                // Save to cloud
                if (Config.UseCloud == true)
                {
                    ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
                    ComplianceCloud.Globals.ServerURL = Config.ServerURL;

                    ComplianceCloud.ReaderRegisterData registerData = new ComplianceCloud.ReaderRegisterData();
                    registerData.Location = Config.StationName;
                    // Mode 1 matches the operating mode and device type that ConfirmComplianceMode
                    // writes; the device-link and enforcer flows send 0 and 2.
                    registerData.ModeID = 1;
                    registerData.UID = Config.DeviceUID;
                    registerData.SiteUID = Config.SiteUID;
                    registerData.AddHash();

                    Communicator comms = Communicator.Send<ComplianceCloud.ReaderRegisterResponse>($"/Readers/RegisterReader", registerData, AppResources.RegisteringReader, AppResources.RegisteringReaderMessage);
                    // The handlers are attached before Show, so a result reported once the popup
                    // is open reaches this view model.
                    comms.Done += Popup_Done;
                    comms.Canceled += Popup_Canceled;
                    comms.Show();
                }
                else
                {
                    // Without cloud use the mode is switched at once, with no registration and no
                    // change to DeviceUID.
                    ConfirmComplianceMode();
                }
            });
            this.Next = new Command(() =>
            {
                // Config is forwarded as page data so page 2 edits the same unsaved instance.
                _pageContainer.LoadContent(PageFactory.Instance.GetView<CompliancePage2>(), Config, false);
            });
            this.Exit = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
            this.Back = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
        }

        void Popup_Canceled(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// As an async void method it cannot be awaited, so callers carry on at once. Inside, both
        /// setting writes are awaited, so they finish before HomeView is loaded and before the
        /// backup starts.
        /// </summary>
        async void ConfirmComplianceMode()
        {
            Configuration config = new Configuration();
            await config.SetSetting(Configuration.SettingTypes.OperatingMode, 1);
            await ComplianceData.Globals.SetDeviceType(1);
            _pageContainer.LoadContent(PageFactory.Instance.GetView<HomeView>());
            Data.Database.Instance.BackupDatabase();
        }

        /// <summary>
        /// The checks run in order. A user cancel ends silently. A non-empty Error is appended
        /// after the failure text, so Error "timeout" gives RegisteringReaderFailed + " timeout".
        /// Null Data gives the bare failure text, and only after that is the response code read.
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

                        // The UID issued by the server replaces the local one and is saved a
                        // second time, because the earlier Save ran before registration.
                        Config.DeviceUID = response.UID;
                        await Config.Save();

                        ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;
                        ConfirmComplianceMode();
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
            // No page data means a fresh entry, so the config comes from storage; coming back from
            // page 2 it is the same instance, with its unsaved edits. Page data of another type
            // leaves Config null through the as cast.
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
