/*
 * Edits and saves the cloud connection settings, then registers the reader with the cloud service.
 * Open takes the shared config and device type from ComplianceData.Globals. Save writes the
 * config, publishes it and its URLs to the globals, and when cloud use is on sends a hashed
 * ReaderRegisterData through a communicator popup. Popup_Done checks for cancel, then error, then
 * empty data, and on success stores the returned UID in the config, saves it again and publishes
 * it.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Compliance.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;


using ComplianceData;
using ComplianceInterfaces;

using ComplianceLib.Popups;
using ComplianceLib.ViewModels.Menu;

using Compliance.Data;

using ComplianceCloud;
using Compliance.Popups;
using Language.ResX;
using ComplianceLib.Views.Menu;
using Compliance;

namespace ComplianceLib.ViewModels.Common
{
    public class ConnectivityViewModel : BaseViewWithBackModel
    {
        public Command Save { get; set; }

        /// <summary>
        /// Device type read in Open and sent as ModeID; it stays 0 until Open runs.
        /// </summary>
        int modeid;

        public ConnectivityViewModel()
        {
            // A new config keeps Config non-null for the Save CanExecute until Open swaps in the
            // shared global one.
            Config = new DeviceLinkConfig();

            Title = AppResources.Connectivity;

            Exit = new Command(() =>
            {
                LoadHomeView(true);;
            });

            Back = new Command(() =>
            {
                LoadHomeView(false);
                var m = Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<MenuView>(), m);
            });

            Save = new Command(async () =>
                {
                    // The config is saved and made global before any registration, so it is kept
                    // even if registration fails or cloud use is off.
                    await Config.Save();
                    ComplianceData.Globals.Config = Config;
                    if (Config.UseCloud)
                    {
                        ComplianceCloud.Globals.ComplianceURL = Config.ComplianceURL;
                        ComplianceCloud.Globals.ServerURL = Config.ServerURL;

                        var rs = new ReaderRegisterData();

                        rs.Location = Config.StationName;
                        // RealTimeURL is left unset unless the server is allowed.
                        if (Config.AllowServer)
                        {
                            rs.RealTimeURL = Config.ServerURL;
                        }
                        rs.ModeID = modeid;
                        rs.UID = Config.DeviceUID;
                        rs.SiteUID = Config.SiteUID;

                        // Called after every field is filled, as the last step before sending.
                        rs.AddHash();


                        var popup = Popups.Communicator.Send<ReaderRegisterResponse>(
                            "/Readers/RegisterReader",
                            rs,
                            AppResources.RegisteringReader,
                            AppResources.RegisteringReaderMessage,
                            5000);
                        // The Canceled handler does nothing; a user cancel is also checked first
                        // in Popup_Done.
                        popup.Done += Popup_Done;
                        popup.Canceled += Popup_Canceled;

                        popup.Show();

                    }
                },
                () =>
                {
                    return Config.EnableSave;
                });

        }

        public ICloudSetup Config { get; set; }



        /// <summary>
        /// Replaces the constructor's config with the shared global instance, so edits change that
        /// object directly; the empty property name rebinds every property to it.
        /// </summary>
        public override async void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            modeid = ComplianceData.Globals.DeviceType;

            Config = ComplianceData.Globals.Config;
            OnPropertyChanged("");
        }

        void Popup_Canceled(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Checks run in order, and the first that applies alerts the user or returns: user cancel,
        /// then an error string, then missing data.
        /// </summary>
        async void Popup_Done(object sender, CommunicatorResponse e)
        {
            if (e.DidUserCancel)
            {
                return;
            }

            if (!string.IsNullOrEmpty(e.Error))
            {
                UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + e.Error);
                return;
            }

            if (e.Data == null)
            {
                UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed);
                return;
            }            

            var data = e.Data as ReaderRegisterResponse;
            switch (data.ResponseCode)
            {
                case ReaderRegisterResponse.ResponseCodes.Success:
                    // The new UID is saved before it is published to the cloud globals and before
                    // the success alert.
                    Config.DeviceUID = data.UID;
                    await Config.Save();
                    ComplianceCloud.Globals.DeviceUID = Config.DeviceUID;

                    UserAlerts.AlertUserWait(AppResources.RegisteringReaderSuccess);
                    break;
                case ReaderRegisterResponse.ResponseCodes.Fail:
                    UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed);
                    break;
                case ReaderRegisterResponse.ResponseCodes.UnrecognisedUID:
                    UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + AppResources.UnrecognisedUID);
                    break;
                case ReaderRegisterResponse.ResponseCodes.UnrecognisedModeID:
                    UserAlerts.AlertUserWait(AppResources.RegisteringReaderFailed + " " + AppResources.UnrecognisedModeID);
                    break;
            }
        }
    }
}
