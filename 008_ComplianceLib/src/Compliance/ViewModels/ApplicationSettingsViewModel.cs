/*
 * Shows the application settings screen. Open reads four boolean flags and an integer NFC PIN from
 * a new Configuration into backing fields, then raises one change notification that refreshes
 * every binding. Each property setter writes back to Configuration only when SetProperty reports a
 * real change, and the NFC PIN setter also updates a CommonComms global. The change-password
 * command can run only at Factory or Service access level, and Open re-evaluates it. Back loads
 * the home view and pops up the menu for the current access level. Exit only loads the home view,
 * passing true. Close runs housekeeping.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Compliance.Interfaces;
using Xamarin.Forms;

using Compliance.Data;
using Xamarin.Essentials;
using DeviceFactory;
using ComplianceDebug;
using ComplianceData;
using ComplianceInterfaces;
using static ComplianceData.Password;
using ComplianceLib.ViewModels.Menu;

namespace Compliance.ViewModels
{
    public class ApplicationSettingsViewModel : BaseViewWithBackModel
    {
        bool flushData;
        bool assignCheck;
        bool unassignSiteID;
        bool sendGPSOnAlarm;
        /// <summary>
        /// Holds 0 when no NFC_PIN setting is stored, because Open passes 0 as the default.
        /// </summary>
        int _NFCPin;

        public Command ChangeFunction { get; set; }
        public Command ChangePassword { get; set; }

        public ApplicationSettingsViewModel()
        {
            Title = Language.ResX.AppResources.Application_Setting;

            ChangeFunction = new Command(
                () =>
                {
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.InstallViews.ChangeFunctionPasswordView>());
                });

            ChangePassword = new Command(
                () =>
                {
                    _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Common.PasswordSetting>());
                },
                () => { return Globals.AccessLevel == PasswordUses.Factory || Globals.AccessLevel == PasswordUses.Service; });

            Back = new Command(
                () =>
                {
                    // The home view is loaded first, and then the menu for the current access
                    // level is popped up over it.
                    LoadHomeView(false);
                    List<ComplianceLib.ViewModels.Menu.MenuItem> menu = ComplianceLib.ViewModels.Menu.Menu.GetMenu(Globals.AccessLevel);
                    _pageContainer.PopupContent(Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), menu);
                });
            Exit = new Command(
                () =>
                {
                    LoadHomeView(true);
                });
        }

        /// <summary>
        /// Because the method is async void, the setting reads finish after Open has returned, so
        /// the bindings show the old field values until the final OnPropertyChanged.
        /// </summary>
        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            Data.Configuration c = new Data.Configuration();

            // Writing the fields directly, not through the properties, keeps loading from writing
            // each value straight back to Configuration.
            flushData = await c.GetSettingAsBool(Configuration.SettingTypes.CACHE_DATA);
            assignCheck = await c.GetSettingAsBool(Configuration.SettingTypes.ASSIGN_CHECK);
            unassignSiteID = await c.GetSettingAsBool(Configuration.SettingTypes.UNASSIGN_SITEID);
            sendGPSOnAlarm = await c.GetSettingAsBool(Configuration.SettingTypes.SEND_GPS_ON_ALARM);
            _NFCPin = await c.GetSettingAsInt(Configuration.SettingTypes.NFC_PIN, 0);

            // The PIN field is shown only when Globals.DeviceType is 0.
            NFCPinVisible = Globals.DeviceType == 0;

            ChangePassword.ChangeCanExecute();

            // An empty property name marks every property as changed, so one call refreshes all
            // bindings, including NFCPinVisible, which raises nothing itself.
            OnPropertyChanged("");
        }

        public override void Close()
        {
            base.Close();

            Housekeeping.Instance.RunHousekeeping();
        }

        public bool NFCPinVisible { get; set; }

        public int NFCPin
        {
            get
            {
                return _NFCPin;
            }
            set
            {
                // SetProperty returns false for an unchanged value, so setting the same PIN again
                // does not touch the global or storage.
                if (SetProperty(ref _NFCPin, value))
                {
                    // The CommonComms global is kept in step with the stored value.
                    CommonComms.Globals.CurrentNFCPIN = _NFCPin;

                    Configuration c = new Configuration();
                    c.SetSetting(Configuration.SettingTypes.NFC_PIN, _NFCPin);
                }
            }
        }

        public bool FlushData
        {
            get
            {
                return flushData;
            }

            set
            {
                if (SetProperty(ref flushData, value))
                {
                    // FlushData is stored under CACHE_DATA, the same key that Open reads it from.
                    Configuration c = new Configuration();
                    c.SetSetting(Configuration.SettingTypes.CACHE_DATA, flushData);
                }
            }
        }
        public bool AssignCheck
        {
            get
            {
                return assignCheck;
            }

            set
            {
                if (SetProperty(ref assignCheck, value))
                {
                    Configuration c = new Configuration();
                    c.SetSetting(Configuration.SettingTypes.ASSIGN_CHECK, assignCheck);
                }
            }
        }
        public bool UnassignSiteID
        {
            get
            {
                return unassignSiteID;
            }

            set
            {
                if (SetProperty(ref unassignSiteID, value))
                {
                    Configuration c = new Configuration();
                    c.SetSetting(Configuration.SettingTypes.UNASSIGN_SITEID, unassignSiteID);
                }
            }
        }

        public bool SendGPSOnAlarm
        {
            get
            {
                return sendGPSOnAlarm;
            }

            set
            {
                if (SetProperty(ref sendGPSOnAlarm, value))
                {
                    Configuration c = new Configuration();
                    c.SetSetting(Configuration.SettingTypes.SEND_GPS_ON_ALARM, sendGPSOnAlarm);
                }
            }
        }

        public string Version
        {
            get
            {
                // Comes from Xamarin.Essentials VersionTracking, read on every get.
                return VersionTracking.CurrentVersion;
            }
        }

        public string Supports
        {
            get
            {
                // Rebuilt on every get: each registered device type adds one name line, and every
                // line ends with a newline, so the text has a trailing line break.
                System.Text.StringBuilder s = new System.Text.StringBuilder();
                foreach (IDevice d in DeviceFactory.Factory.Instance.DeviceTypes)
                {
                    s.AppendLine(d.Name);
                }
                return s.ToString();
            }
        }
    }
}
