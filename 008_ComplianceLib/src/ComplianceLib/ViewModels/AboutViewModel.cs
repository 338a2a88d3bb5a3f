/*
 * Backs an about screen that shows a logo, the app version and a fixed licence notice, and exposes
 * three debug-logging toggles that map to bits of one stored Debugging setting. Open reads the
 * stored value into the flags. Each toggle writes the value back through SetConfiguration, and
 * Close rereads it and restarts the logger with it. Back and Exit both return to the home view;
 * Back also reopens a menu popup chosen by access level.
 */
using Compliance.Popups;
using Compliance.ViewModels;
using ComplianceInterfaces;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

using Compliance.Interfaces;
using ComplianceDebug;

namespace ComplianceLib.ViewModels
{
    public class AboutViewModel : BaseViewWithBackModel
    {
        const string licenses = "<p>Dortetia App uses the following components:</p>\n<br/>\n<p>Acr.UserDialogs licensed under the MIT License</p>\n<br/>\n<p>Rg.Plugins.Popup licensed under the MIT License</p>\n<br/>\n<p>Xam.Plugin.SimpleAudioPlayer licensed under the MIT License</p>\n<br/>\n<p>ble.net licensed under the Mozilla Public License 2.0</p>\n<br/>\n<p>newtonsoft.json licensed under the MIT License</p>\n<br/>\n<p>sqlite-net licensed under the MIT License</p>\n";

        ImageSource _Logo;
        
        bool _DebugFile;
        bool _DebugRemote;
        bool _DebugTrace;

        public AboutViewModel()
        {
            Title = Language.ResX.AppResources.About;
            Logo = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.logo_white.png");
            
            Back = new Command(() =>
            {
                LoadHomeView(false);
                // With no access level the password popup is shown; otherwise the menu items for
                // the current level are passed to the menu popup as its data.
                if (ComplianceData.Globals.AccessLevel == ComplianceData.Password.PasswordUses.None)
                    _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<Views.Menu.MenuPassword>());
                else
                {
                    List<Menu.MenuItem> menuItems = Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                    _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<Views.Menu.MenuView>(), menuItems);
                }
            });

            Exit = new Command(() => 
            {
                LoadHomeView(true);
            });
        }

        public ImageSource Logo
        {
            get { return _Logo; }
            set { SetProperty(ref _Logo, value); }
        }

        public string Version => Language.ResX.AppResources.Application_version + " " + VersionTracking.CurrentVersion;
        public string Licenses { get { return licenses; } }
        
        /// <summary>
        /// Sets the backing fields rather than the properties, so loading the stored value does not
        /// trigger SetConfiguration and write it straight back. With no stored value the default
        /// 0xff has bits 4, 2 and 1 set, so all three flags come up true.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            Compliance.Data.Configuration cfg = new Compliance.Data.Configuration();
            int debuggingSetting = await cfg.GetSettingAsInt(Compliance.Data.Configuration.SettingTypes.Debugging, 0xff);

            _DebugFile = (debuggingSetting & 4) == 4;
            _DebugRemote = (debuggingSetting & 2) == 2;
            _DebugTrace = (debuggingSetting & 1) == 1;

            // An empty property name tells bindings that every property may have changed, which is
            // needed because the fields were set without notification.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Rereads the stored setting rather than rebuilding it from the flags, and hands that
        /// value to RestartLogger.
        /// </summary>
        public override async void Close()
        {
            base.Close();
            Compliance.Data.Configuration cfg = new Compliance.Data.Configuration();
            int debuggingSetting = await cfg.GetSettingAsInt(Compliance.Data.Configuration.SettingTypes.Debugging, 0xff);
            ComplianceDebug.Debug.RestartLogger(debuggingSetting);
        }

        /// <summary>
        /// Reads the stored value and changes only the three debug bits, leaving other bits
        /// untouched. For example, a stored 0xff with DebugFile off and the other two on becomes
        /// 0xfb.
        /// </summary>
        private async void SetConfiguration()
        {
            Compliance.Data.Configuration cfg = new Compliance.Data.Configuration();
            int val = await cfg.GetSettingAsInt(Compliance.Data.Configuration.SettingTypes.Debugging, 0xff);

            if (DebugFile)
                val |= 4;
            else
                val &= ~4;

            if (DebugRemote)
                val |= 2;
            else
                val &= ~2;

            if (DebugTrace)
                val |= 1;
            else
                val &= ~1;

            await cfg.SetSetting(Compliance.Data.Configuration.SettingTypes.Debugging, val);
        }

        public bool DebugFile
        {
            get { return _DebugFile; }
            set
            {
                // SetProperty returns true only on a real change, so assigning the same value does
                // not rewrite the stored setting.
                if(SetProperty(ref _DebugFile, value))
                    SetConfiguration();
            }
        }

        public bool DebugRemote
        {
            get { return _DebugRemote; }
            set
            {
                if (SetProperty(ref _DebugRemote, value))
                    SetConfiguration();
            }
        }

        public bool DebugTrace
        {
            get { return _DebugTrace; }
            set
            {
                if (SetProperty(ref _DebugTrace, value))
                    SetConfiguration();
            }
        }
    }
}
