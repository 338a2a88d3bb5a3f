/*
 * Enforcer settings hub. Each command loads one enforcer view into the page container: port setup,
 * diagnostics, settings or test control. Back returns home, and Exit goes home directly. Port
 * setup opens only after a check that gas bottles are defined, and IsFactory tells the view
 * whether the current access is factory-level.
 */
using System.Collections.Generic;
using ComplianceData;
using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using Language.ResX;
using ComplianceLib.Views.Enforcer;
using Compliance.ViewModels;
using Xamarin.Forms;
using ComplianceLib.Views.Menu;
using System;
using ComplianceLib.Helpers;
using ComplianceLib.ViewModels.Menu;

namespace ComplianceLib.ViewModels.Enforcer
{
    public class SettingsHomePage : BaseViewWithBackModel
    {
        private EnforcerSetup _setup;
        public Command PortSetup { get; set; }
        public Command Settings { get; set; }
        public Command Diagnostics { get; set; }
        public Command TestControl { get; set; }

        public SettingsHomePage()
        {
            Title = AppResources.Enforcer_setting;
            Exit = new Command(() => {
                LoadHomeView(true);
            });
            Back = new Command(() => {
                // Operators (User level) return straight to the home view. Every other access
                // level also gets the menu for its level as a popup.
                LoadHomeView(false);
                if (Globals.AccessLevel != Password.PasswordUses.User) {
                    List<ComplianceLib.ViewModels.Menu.MenuItem> items = ComplianceLib.ViewModels.Menu.Menu.GetMenu(Globals.AccessLevel);
                    _pageContainer.PopupContent(PageFactory.Instance.GetView<MenuView>(), items);
                }
            });
            PortSetup = new Command(async () => {
                // The port setting view is loaded only when this check returns true; otherwise the
                // user stays on this page.
                if (await GasBottles.CheckGasBottlesDefined(AppResources.PortSetting, _pageContainer, this)) {
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.PortSetting>());
                }
            });
            Diagnostics = new Command(async () => {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.Diagnostics>());
            });
            Settings = new Command(() => {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.Settings>());
            });
            TestControl = new Command(() => {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.TestControl>());
            });
        }
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // IsFactory is computed from Globals and has no setter, so its change is raised here
            // to make bindings re-read it each time the page opens.
            OnPropertyChanged(nameof(IsFactory));
        }
        public bool IsFactory => Globals.IsFactoryAccess;
    }
}
