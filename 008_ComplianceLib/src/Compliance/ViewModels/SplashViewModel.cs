/*
 * Runs application start-up from the splash screen. A one-second timer keeps polling the
 * permission checker until permissions are done, then starts the start-up work on a background
 * task and stops itself. The work opens the database, restarts the logger with the stored debug
 * level and creates default passwords. It then sets the gas bottle expiry, builds the menus, runs
 * housekeeping and applies an embedded upgrade. Finally it switches to the configured device type
 * and loads the home view. Failures appear through the bound Error string, which is always set on
 * the main thread.
 */
using System;
using System.Threading.Tasks;
using Compliance.Interfaces;
using Xamarin.Forms;
using Xamarin.Essentials;
using Compliance.Data;
using Compliance.ViewModels.Menu;
using UIBits;
using DeviceFactory;
using Upgrades;
using ComplianceDebug;
using ComplianceInterfaces;
using ComplianceData;

namespace Compliance.ViewModels
{
    public class SplashViewModel : BaseViewModel
    {
        ImageSource _splashImage;
        string _Error;

        public SplashViewModel()
        {
            SplashImage = ImageFactory.Instance.GetImage("UIBits.Assets.logo_white.png");

            // Error starts empty, so the view shows no message unless start-up fails.
            Error = "";
        }

        public ImageSource SplashImage
        {
            get
            {
                return _splashImage;
            }

            set
            {
                SetProperty(ref _splashImage, value);
            }
        }

        public string Error
        {
            get
            {
                return _Error;
            }
            set
            {
                SetProperty(ref _Error, value);
            }
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            // The timer repeats while the callback returns true and stops once it returns false.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                IPermissionChecker checker = DependencyService.Get<IPermissionChecker>();
                if (!checker.IsPermissionsDone)
                {
                    Debug.Logger.Information("Splash screen waiting for permissions");
                    // Returning true waits one more second before checking the permissions again.
                    return true;
                }
                // An async lambda passed to StartNew runs only up to its first await before the
                // timer callback carries on, so the callback does not wait for the start-up work.
                Task.Factory.StartNew(async () =>
                {
                    try
                    {
                    Debug.Logger.Information("Splash screen doing work");
                    await Debug.GetPermissions();

                    await Database.Instance.OpenDatabase();
                    // Start-up stops here when the database is not open, and the splash stays up
                    // with the error message.
                    if (!Database.Instance.IsOpen)
                    {
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            Error = "Unable to open database file - restart phone";
                        });
                        return;
                    }

                    // get any debug setting and restart the logger
                    Configuration c = new Configuration();
                    // 255 is used when no Debugging setting is stored.
                    int debug_setting = await c.GetSettingAsInt(Configuration.SettingTypes.Debugging, 255);
                    Debug.DebugSetting = debug_setting;
                    Debug.RestartLogger(debug_setting);

                    await new PasswordManager().CreateDefaults();

                    ComplianceLib.Helpers.GasBottles.SetEarliestExpiryDate();

                    ComplianceLib.ViewModels.Menu.Menu.BuildAllMenuItems();

                    Housekeeping.Instance.RunHousekeeping();

                    new UpgradeHelper().ProcessEmbeddedUpgrade();

                    // switch device to configured type
                    int device_type = await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1);
                    await Globals.SetDeviceType(device_type);

                    Log.Info($"Starting device type {device_type}");
                    Log.Info($"LORNEVIK version: {VersionTracking.CurrentVersion}");

                    // Reached only when every earlier step has succeeded.
                    LoadHomeView(true);
                    }
                    catch (Exception ex)
                    {
                        // The log gets the full exception, while the screen shows only its
                        // message.
                        Debug.Logger.Information($"Splash screen start-up failed: {ex}");
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            Error = ex.Message;
                        });
                    }
                });
                return false;
            });
        }
    }
}
