/*
 * Runs the setup menu. Open takes the menu items from page data and, on an enforcer, switches the
 * NFC coil to Tag. Choosing an item loads its View with the item itself as page data and closes
 * the menu. An item whose Text equals the localized Exit string runs Exit instead. Exit and Back
 * both reset AccessLevel to None, close the menu and start a database backup.
 */
using System.Collections.Generic;

using Xamarin.Forms;

using UIBits;

using MenuItem = ComplianceLib.ViewModels.Menu.MenuItem;


namespace Compliance.ViewModels.Menu
{
    public class MenuViewModel: BaseViewWithBackModel
    {
        public Command ActionMenu { get; set; }
        public MenuViewModel()
        {
            this.Title = "Setup Menu";
            this.Exit = new Command(() =>
            {
                ComplianceData.Globals.AccessLevel = ComplianceData.Password.PasswordUses.None;
                _pageContainer.PopdownContent();
                Data.Database.Instance.BackupDatabase();
            });
            this.Back = new Command(() =>
            {
                ComplianceData.Globals.AccessLevel = ComplianceData.Password.PasswordUses.None;
                _pageContainer.PopdownContent();
                Data.Database.Instance.BackupDatabase();
            });
            this.ActionMenu = new Command<MenuItem>((m) => 
            {
                if (m.Text == Language.ResX.AppResources.Exit)
                {
                    this.Exit.Execute(null);
                }
                else
                {
                    this._pageContainer.LoadContent(m.View, m, false);
                    _pageContainer.PopdownContent();
                }
            });
        }

        public List<MenuItem> Menu { get; set; }
        public override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Menu is null if page_data is not a List<MenuItem>.
            Menu = page_data as List<MenuItem>;

            if (ComplianceData.Globals.IsEnforcer)
            {
                USBComms.PingEnforcer.Instance.SwitchCoil(USBComms.Comms.NFCCoilOptions.Tag);
            }
        }
    }
}
