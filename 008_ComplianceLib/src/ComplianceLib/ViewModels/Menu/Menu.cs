/*
 * Keeps a static catalogue of menu entries, each pairing a label, icon and view with the password
 * access levels and the device modes it appears under. BuildAllMenuItems must run before GetMenu
 * or GetItem, because both read the list it creates. GetMenu filters that list by the current
 * Globals.DeviceType and the given access level. The placeholder view model sets its title from
 * the MenuItem it is opened with, and its Back shows either the password popup or the filtered
 * menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance.ViewModels;
using ComplianceData;
using Xamarin.Forms;
using Language.ResX;

namespace ComplianceLib.ViewModels.Menu {
    public class Menu {
        /// <summary>
        /// Null until BuildAllMenuItems has run. It is then replaced as a whole on each call.
        /// </summary>
        private static List<MenuItem> _AllMenuItems;

        public Menu() {
        }

        /// <summary>
        /// An entry is kept only if both its mode list and its access list match. Example: User
        /// access in mode 1 gets Event_Log (every mode) and Unassign (modes 0 and 1), while
        /// calibration certificates (mode 2 only) and every installer or service entry are left
        /// out.
        /// </summary>
        public static List<MenuItem> GetMenu(Password.PasswordUses access) {
            List<MenuItem> data = new List<MenuItem>();
            foreach (MenuItem item in _AllMenuItems) {
                if ((item.DeviceType.Contains(Globals.DeviceType)) && (item.Access.Contains(access))) {
                    data.Add(item);
                }
            }
            return data;
        }
        /// <summary>
        /// Matches on the displayed text, which for most entries is the localized resource string.
        /// Returns null when no entry matches.
        /// </summary>
        public static MenuItem GetItem(string text) {
            return _AllMenuItems.FirstOrDefault(f => f.Text == text);
        }

        /// <summary>
        /// The catalogue of the menu screens, each with the access levels (the menu password's
        /// User, Setup and Service) and the modes (0 DeviceLink, 1 Compliance, 2 Enforcer) it
        /// is listed for. The views are built once, here.
        /// </summary>
        public static void BuildAllMenuItems() {
            var anyone = new[] { Password.PasswordUses.User, Password.PasswordUses.Setup, Password.PasswordUses.Service };
            var installer = new[] { Password.PasswordUses.Setup, Password.PasswordUses.Service };
            var service = new[] { Password.PasswordUses.Service };
            var all_modes = new[] { 0, 1, 2 };
            var factory = Compliance.PageFactory.Instance;

            _AllMenuItems = new List<MenuItem>() {
                Item(AppResources.Event_Log, "timer.png", factory.GetView<Views.EventLogs.EventFileList>(), anyone, all_modes),
                Item(AppResources.Calibration_Certificates, "Cal-gas.png", factory.GetView<Views.Certificates.CalCertificates>(), anyone, new[] { 2 }),
                Item(AppResources.Unassign, "tap.png", factory.GetView<Views.Common.UnassignUser>(), anyone, new[] { 0, 1 }),
                Item(AppResources.BLE_Pairing, "Bluetooth-logo.png", factory.GetView<Views.BLE.DevicesView>(), anyone, new[] { 0 }),
                Item(AppResources.DatalogSessions, "Bluetooth-logo.png", factory.GetView<Views.DataLogs.ChoseLog>(), anyone, new[] { 0 }),
                Item(AppResources.Single_Device_Setup, "tap.png", factory.GetView<Views.Common.SingleDeviceSetup>(), installer, all_modes),
                Item(AppResources.Saved_Configuration_Files, "Menu-icon.png", factory.GetView<Views.Common.SettingFiles>(), installer, all_modes),
                Item(AppResources.Maintenance, "tap.png", factory.GetView<Views.Maintenance.MaintenanceScan>(), installer, all_modes),
                Item(AppResources.Hibernation, "timer.png", factory.GetView<Views.Common.Hibernate>(), installer, all_modes),
                Item(AppResources.Gas_Bottle_List, "Cal-gas.png", factory.GetView<Views.Common.GasBottleListView>(), installer, new[] { 2 }),
                Item(AppResources.Enforcer_setting, "Cal-gas.png", factory.GetView<Views.Enforcer.SettingsHomePage>(), installer, new[] { 2 }),
                Item(AppResources.Connectivity, "About.png", factory.GetView<Views.Common.ConnectivityView>(), installer, all_modes),
                Item(AppResources.Firmware_update, "Menu-icon.png", factory.GetView<Views.Upgrader.UpgradeList>(), service, all_modes),
                Item("Comms Test", "help.png", factory.GetView<Views.Common.CommsTest>(), service, all_modes),
                Item(AppResources.Application_Setting, "Menu-icon.png", factory.GetView<Views.ApplicationSettingsView>(), installer, all_modes),
            };
            // Marks the last entry, Application_Setting, so a divider is drawn before it.
            _AllMenuItems.Last().DividerBefore = true;
        }

        /// <summary>
        /// The icon name is prefixed with "UIBits.Assets." to form the resource name given to the
        /// image factory.
        /// </summary>
        static MenuItem Item(string text, string image, ContentView view, Password.PasswordUses[] access, int[] modes) {
            return new MenuItem() {
                Text = text,
                Image = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets." + image),
                View = view,
                Access = access,
                DeviceType = modes
            };
        }
    }
    public class MenuItem {
        public ImageSource Image { get; set; }
        public string Text { get; set; }
        public ContentView View { get; set; }
        public Password.PasswordUses[] Access { get; set; }
        /// <summary>
        /// The mode numbers this entry is listed under, compared against Globals.DeviceType by
        /// GetMenu.
        /// </summary>
        public int[] DeviceType { get; set; }
        public bool DividerAfter { get; set; }
        public bool DividerBefore { get; set; }

        public MenuItem () { }
    }

    public class UnimplementedMenuOptionViewModel : Compliance.ViewModels.BaseViewWithBackModel {
        public UnimplementedMenuOptionViewModel() {
            Title = "Menu";
            Exit = new Command(
                GoHome,
                () => true);
            Back = new Command(ShowMenu);
        }

        /// <summary>
        /// Expects a MenuItem as page data and uses its text as the page title.
        /// </summary>
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data) {
            base.Open(pageContainer, page_data);
            MenuItem menu = page_data as MenuItem;
            Title = menu.Text;
        }

        void GoHome () {
            LoadHomeView();
        }

        /// <summary>
        /// Goes to the home view first, then shows the password popup when no access level is set.
        /// Otherwise it shows the menu filtered for the current level.
        /// </summary>
        void ShowMenu () {
            LoadHomeView(false);
            if (Globals.AccessLevel == Password.PasswordUses.None) {
                _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuPassword>());
            } else {
                List<MenuItem> data = Menu.GetMenu(Globals.AccessLevel);
                _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), data);
            }
        }
    }
}
