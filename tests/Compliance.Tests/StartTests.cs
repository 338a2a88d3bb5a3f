using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Compliance.Data;
using Compliance.Droid;
using Compliance.Interfaces;
using Compliance.ViewModels.InstallViewModels;
using Compliance.ViewModels.Menu;
using Compliance.Views;
using Compliance.Views.InstallViews;
using Xamarin.Forms;
using Xunit;
using HomeView = Compliance.Views.ComplianceMode.HomeView;

namespace Compliance.Tests
{
    /// <summary>
    /// The app started as the host starts it (the launcher activity, then MainActivity and the App)
    /// on a fresh database, with the cloud server stand-in on 127.0.0.1.
    /// </summary>
    public class StartedApp : IDisposable
    {
        public static readonly string AppData = Path.Combine(Path.GetTempPath(), "ComplianceStartTests-" + Guid.NewGuid().ToString("N"));
        public readonly CloudServer.Server Cloud = new CloudServer.Server();
        public readonly View FirstScreen;

        public StartedApp()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
            Cloud.Start(0);
            FormsHost.Init();
            var context = Android.App.Application.Context;
            context.StartActivity(new Intent(context, AndroidHost.FindLauncher(typeof(MainActivity).Assembly)) { Action = "android.intent.action.MAIN" });
            FormsHost.RunUntil(() => StartTests.Shown is InitialSetupView, 30);
            FirstScreen = StartTests.Shown;
        }

        public void Dispose()
        {
            Cloud.Dispose();
        }
    }

    public class StartTests : IClassFixture<StartedApp>
    {
        readonly StartedApp _app;

        public StartTests(StartedApp app)
        {
            _app = app;
        }

        /// <summary>The view the main page shows.</summary>
        public static View Shown => ((Grid)(Xamarin.Forms.Application.Current?.MainPage as ContentPage)?.Content)?.Children.LastOrDefault();

        /// <summary>The app started again: no mode known until the splash reads it from the database.</summary>
        static async Task<View> Restart()
        {
            (Shown as IPage)?.Close();
            await ComplianceData.Globals.SetDeviceType(-1);
            Xamarin.Forms.Application.Current.MainPage = new MainPage();
            Assert.True(FormsHost.RunUntil(() => !(Shown is SplashView), 30));
            return Shown;
        }

        [Fact]
        public async Task First_start_with_no_mode_shows_the_mode_chooser_and_a_factory_reset_goes_back_to_it()
        {
            Assert.IsType<InitialSetupView>(_app.FirstScreen);

            await new Configuration().SetSetting(Configuration.SettingTypes.OperatingMode, 1);
            Assert.IsType<HomeView>(await Restart());
            ((Compliance.ViewModels.ComplianceMode.HomeViewModel)Shown.BindingContext).FactoryReset.Execute(null);

            Assert.True(FormsHost.RunUntil(() => Shown is InitialSetupView));
            Assert.Equal(-1, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));
        }

        [Fact]
        public async Task Compliance_wizard_registers_with_the_cloud_lands_on_its_home_and_a_restart_returns_there()
        {
            await Data.Factory.FactoryReset();
            var chooser = Assert.IsType<InitialSetupView>(await Restart());
            chooser.Model.SetupCompliance.Execute(null);
            var page1 = Assert.IsType<CompliancePage1>(Shown);
            Assert.True(FormsHost.RunUntil(() => page1.Model.Config != null));
            page1.Model.Config.StationName = "Gate 3";
            page1.Model.Config.UseCloud = true;
            page1.Model.Next.Execute(null);
            var page2 = Assert.IsType<CompliancePage2>(Shown);
            Assert.True(FormsHost.RunUntil(() => page2.Model.Config != null));
            Assert.Equal("Gate 3", page2.Model.Config.StationName);
            page2.Model.Config.ComplianceURL = _app.Cloud.BaseUrl;
            page2.Model.Save.Execute(null);

            Assert.True(FormsHost.RunUntil(() => Shown is HomeView, 15));
            var reader = Assert.Single(_app.Cloud.Readers);
            var saved = await ComplianceConfig.Load();
            Assert.Equal((reader.UID, "Gate 3"), (saved.DeviceUID, saved.StationName));
            Assert.Equal(1, await new Configuration().GetSettingAsInt(Configuration.SettingTypes.OperatingMode, -1));

            Assert.IsType<HomeView>(await Restart());
            Assert.Equal("Gate 3", ((Compliance.ViewModels.ComplianceMode.HomeViewModel)Shown.BindingContext).Station);
        }

        [Fact]
        public async Task Menu_opens_for_the_level_of_the_password_given()
        {
            await new Configuration().SetSetting(Configuration.SettingTypes.OperatingMode, 1);
            var config = await ComplianceConfig.Load();
            config.StationName = "Menu test";
            await config.Save();
            var home = Assert.IsType<HomeView>(await Restart());
            Assert.True(FormsHost.RunUntil(() => home.Model.Station == "Menu test"));
            home.Model.Menu.Execute(null);
            var password = (MenuPasswordViewModel)PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuPassword>().BindingContext;

            password.Password.Password = "wrong";
            Assert.False(FormsHost.RunUntil(() => password.EnableNext, 1));
            password.Password.Password = "setup";
            Assert.True(FormsHost.RunUntil(() => password.EnableNext));
            password.Next.Execute(null);

            Assert.Equal(ComplianceData.Password.PasswordUses.Setup, ComplianceData.Globals.AccessLevel);
            var menuView = (MenuViewModel)PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>().BindingContext;
            var menu = menuView.Menu;
            var texts = menu.Select(m => m.Text).ToList();
            Assert.Contains(Language.ResX.AppResources.Application_Setting, texts);
            Assert.DoesNotContain(Language.ResX.AppResources.Calibration_Certificates, texts);
            Assert.True(ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Password.PasswordUses.User).Count < menu.Count);

            menuView.ActionMenu.Execute(menu.Single(m => m.Text == Language.ResX.AppResources.Application_Setting));
            Assert.IsType<ComplianceLib.Views.ApplicationSettingsView>(Shown);
        }
    }
}
