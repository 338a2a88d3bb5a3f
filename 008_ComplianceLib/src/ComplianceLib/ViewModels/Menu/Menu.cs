using System;
using System.Collections.Generic;
using System.Linq;
using Compliance.ViewModels;
using ComplianceData;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.Menu {
    /// <summary>
    /// Menu entries are chosen by the current device type and the user's access level.
    /// </summary>
    public class Menu {
        private static List<MenuItem> _AllMenuItems;

        public Menu() {
        }

        public static List<MenuItem> GetMenu(Password.PasswordUses access) {
            List<MenuItem> data = new List<MenuItem>();
            foreach (MenuItem item in _AllMenuItems) {
                // An item is listed only when both its device-type list and its access list
                // include the current values; a null list throws here.
                if ((item.DeviceType.Contains(Globals.DeviceType)) && (item.Access.Contains(access))) {
                    data.Add(item);
                }
            }
            return data;
        }
        /// <summary>
        /// Looks items up by their display text, so the first of any duplicate texts wins.
        /// </summary>
        public static MenuItem GetItem(string text) {
            return _AllMenuItems.FirstOrDefault(f => f.Text == text);
        }
    }
    public class MenuItem {
        public ImageSource Image { get; set; }
        public string Text { get; set; }
        public ContentView View { get; set; }
        public Password.PasswordUses[] Access { get; set; }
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

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data) {
            base.Open(pageContainer, page_data);
            MenuItem menu = page_data as MenuItem;
            Title = menu.Text;
        }

        void GoHome () {
            LoadHomeView();
        }

        /// <summary>
        /// With no access level yet the password popup is shown first; otherwise the menu filtered
        /// for the known level.
        /// </summary>
        void ShowMenu () {
            LoadHomeView(false);
            if (Globals.AccessLevel == Password.PasswordUses.Unknown) {
                _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuPassword>());
            } else {
                List<MenuItem> data = Menu.GetMenu(Globals.AccessLevel);
                _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), data);
            }
        }
    }
}
