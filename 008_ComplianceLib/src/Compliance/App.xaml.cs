/*
 * Sets up the application. The constructor registers the Syncfusion license, starts version
 * tracking and loads the XAML before setting the resource culture. OnStart hooks crash-report
 * notifications, starts App Center and then shows the main page.
 */
using Syncfusion.Licensing;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Compliance
{
    using Language.ResX;
    using System.Globalization;
    using Microsoft.AppCenter;
    using Microsoft.AppCenter.Crashes;
    using Microsoft.AppCenter.Analytics;
    using Compliance.Popups;
    using Xamarin.Essentials;
    using ComplianceDebug;

    public partial class App : Application
    {
        public static string GetAppCenterKey()
        {
            return "YOUR-APPCENTER-APP-SECRET";
        }
        public App ()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
            VersionTracking.Track();

            InitializeComponent();

            // Localized strings follow the device's current culture from here on.
            AppResources.Culture = CultureInfo.CurrentCulture;
        }

        protected override async void OnStart ()
        {
            // Handlers are attached before AppCenter.Start so that reports sent while it starts
            // already reach them.
            Crashes.SentErrorReport += (sender, e) => { UserAlerts.AlertUser("Sent crash report", 5); };
            Crashes.FailedToSendErrorReport += (sender, e) => { UserAlerts.AlertUser("Failed to send crash report", 5); };
            Crashes.SendingErrorReport += (sender, e) => { };

            AppCenter.Start(GetAppCenterKey(), typeof(Analytics), typeof(Crashes));
            ComplianceDebug.Debug.AppCenterKey = GetAppCenterKey(); 
            
            MainPage = new MainPage();
        }

        protected override void OnSleep ()
        {
        }

        protected override void OnResume ()
        {
        }
    }
}
