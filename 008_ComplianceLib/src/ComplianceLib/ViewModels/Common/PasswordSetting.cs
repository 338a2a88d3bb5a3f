/*
 * Lets the user change the stored password of each role after entering a current password. Each
 * change to the current password is checked with PasswordManager. Admin or factory authority
 * unlocks the user, admin and service fields, while only the factory password unlocks the setup
 * and factory fields, and locked fields are emptied. The other fields' change handlers recompute
 * CanSave, which is true while any new password is non-empty and gates the Save command. Save
 * writes each non-empty new password for its role and shows a confirmation. Open empties every
 * field, locks all of them except the current password, and disables Save.
 */
using Compliance;
using Compliance.Popups;
using Compliance.ViewModels;
using ComplianceData;
using ComplianceLib.Popups;
using ComplianceLib.Views;
using System;
using System.ComponentModel;
using UIBits.Controls;
using Language.ResX;
using Command = Xamarin.Forms.Command;


namespace ComplianceLib.ViewModels.Common
{
    public class PasswordSetting : BaseViewWithBackModel
    {
        /// <summary>
        /// Tracks whether any new password is filled in; its setter makes Save re-check whether it
        /// can execute.
        /// </summary>
        private bool _CanSave;

        /// <summary>
        /// Backing fields for the Enable properties; each setter also copies its value into the
        /// matching entry's EditEnabled.
        /// </summary>
        private bool _EnableAdminPassword;
        private bool _EnableServicePassword;
        private bool _EnableUserPassword;
        private bool _FactoryEnabled;

        public PasswordEntryModel CurrentPassword { get; set; }
        public PasswordEntryModel UserPassword { get; set; }
        public PasswordEntryModel AdminPassword { get; set; }
        public PasswordEntryModel ServicePassword { get; set; }
        public PasswordEntryModel SetupPassword { get; set; }
        public PasswordEntryModel FactoryPassword { get; set; }

        public Command Save { get; set; }
 
        /// <summary>
        /// Constructor for the password setting model.
        /// </summary>
        public PasswordSetting()
        {
            // Each entry model gets its own handler. Only the current password's handler checks
            // authority; the others only refresh CanSave.
            CurrentPassword = new PasswordEntryModel();
            CurrentPassword.PropertyChanged += CurrentPassword_PropertyChanged;

            UserPassword = new PasswordEntryModel();
            UserPassword.PropertyChanged += UserPassword_PropertyChanged;

            AdminPassword = new PasswordEntryModel();
            AdminPassword.PropertyChanged += AdminPassword_PropertyChanged;

            ServicePassword = new PasswordEntryModel();
            ServicePassword.PropertyChanged += ServicePassword_PropertyChanged;

            SetupPassword = new PasswordEntryModel();
            SetupPassword.PropertyChanged += SetupPassword_PropertyChanged;

            FactoryPassword = new PasswordEntryModel();
            FactoryPassword.PropertyChanged += FactoryPassword_PropertyChanged;

			Title = AppResources.Change_Password;

            Exit = new Command(() => { LoadHomeView(true); });

            Back = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ApplicationSettingsView>());
            });

            // Runs SavePasswords and can only execute while CanSave is true.
            Save = new Command(async () =>
            {
                SavePasswords();
            },() => 
            {
                return CanSave;
            });
        }

        private void FactoryPassword_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The handler runs on any property change of the entry, not only on Password. The
            // cursor position is saved around CheckCanSave, then restored and the entry refocused,
            // so typing continues in place while bindings update.
            int ret = FactoryPassword.Entry.CursorPosition;
            CheckCanSave();
            FactoryPassword.Entry.CursorPosition = ret;
            FactoryPassword.Entry.Focus();
        }

        private void SetupPassword_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            int ret = SetupPassword.Entry.CursorPosition;
            CheckCanSave();
            SetupPassword.Entry.CursorPosition = ret;
            SetupPassword.Entry.Focus();
        }

        private void ServicePassword_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            int ret = ServicePassword.Entry.CursorPosition;
            CheckCanSave();
            ServicePassword.Entry.CursorPosition = ret;
            ServicePassword.Entry.Focus();
        }

        private void AdminPassword_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            int ret = AdminPassword.Entry.CursorPosition;
            CheckCanSave();
            AdminPassword.Entry.CursorPosition = ret;
            AdminPassword.Entry.Focus();
        }

        private void UserPassword_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            int ret = UserPassword.Entry.CursorPosition;
            CheckCanSave();
            UserPassword.Entry.CursorPosition = ret;
            UserPassword.Entry.Focus();
        }

        private async void SavePasswords()
        {
            PasswordManager pm = new PasswordManager();

            // A role is written only when its new password is non-empty, so an empty field makes
            // no update call for that role. The updates run in the order User, Service, Setup,
            // Admin, Factory, and each is awaited before the next starts.
            if(!String.IsNullOrEmpty(UserPassword.Password))
            {
                await pm.UpdatePassword(Password.PasswordUses.User, UserPassword.Password);
            }
            if (!String.IsNullOrEmpty(ServicePassword.Password))
            {
                await pm.UpdatePassword(Password.PasswordUses.Service, ServicePassword.Password);
            }
            if (!String.IsNullOrEmpty(SetupPassword.Password))
            {
                await pm.UpdatePassword(Password.PasswordUses.Setup, SetupPassword.Password);
            }
            if (!String.IsNullOrEmpty(AdminPassword.Password))
            {
                await pm.UpdatePassword(Password.PasswordUses.Admin, AdminPassword.Password);
            }
            if (!String.IsNullOrEmpty(FactoryPassword.Password))
            {
                await pm.UpdatePassword(Password.PasswordUses.Factory, FactoryPassword.Password);
            }

            // Shown once every awaited update has returned.
            UIBits.Controls.AlertPopup.ShowAlert(AppResources.Change_Password, AppResources.Passwords_saved, 3);
        }

        /// <summary>
        /// Called to open the model.
        /// </summary>
        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            // Setting the Enable properties to false also locks the matching entries through their
            // setters; FactoryEnabled locks both the setup and the factory entries.
            EnableAdminPassword = false;
            EnableServicePassword = false;
            EnableUserPassword = false;
            FactoryEnabled = false;

            CurrentPassword.Password = "";
            CurrentPassword.EditEnabled = true;

            AdminPassword.Password = "";
            AdminPassword.EditEnabled = false;

            UserPassword.Password = "";
            UserPassword.EditEnabled = false;

            SetupPassword.Password = "";
            SetupPassword.EditEnabled = false;

            ServicePassword.Password = "";
            ServicePassword.EditEnabled = false;

            FactoryPassword.Password = "";
            FactoryPassword.EditEnabled = false;

            CanSave = false;
            
        }

        public bool CanSave
        {
            get { return _CanSave; }
            // Save re-reads its can-execute check only when ChangeCanExecute is called, so it is
            // called only on a real change.
            set { if (SetProperty(ref _CanSave, value))
                {
                    Save.ChangeCanExecute();
                }
            }
        }

        private void CheckCanSave()
        {
            // For example, with only AdminPassword filled the result is true, and with all five
            // empty it is false. CurrentPassword is not part of this check.
            CanSave = !string.IsNullOrEmpty(UserPassword.Password) || !string.IsNullOrEmpty(AdminPassword.Password) ||
                        !String.IsNullOrEmpty(ServicePassword.Password) || !String.IsNullOrEmpty(FactoryPassword.Password) ||
                        !string.IsNullOrEmpty(SetupPassword.Password);
        }

        private async void CurrentPassword_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == nameof(CurrentPassword.Password))
            {
                PasswordManager pm = new PasswordManager();
                // Only admin or factory authority counts here; any other role returns None and
                // keeps the fields locked.
                Password.PasswordUses pw_uses = await pm.CheckPassword(CurrentPassword.Password,
                        new Password.PasswordUses[] { Password.PasswordUses.Admin, Password.PasswordUses.Factory});
                // The cursor position is taken after the awaited check and restored at the end.
                // This is needed because clearing the other fields below fires their handlers, and
                // those move focus to their own entries.
                int pos = CurrentPassword.Entry.CursorPosition;

                // Either accepted role unlocks all three fields together, and None locks all
                // three.
                EnableUserPassword = (pw_uses != Password.PasswordUses.None);
                EnableAdminPassword = (pw_uses != Password.PasswordUses.None);
                EnableServicePassword = (pw_uses != Password.PasswordUses.None);

                // The setup and factory fields need the factory password itself, checked
                // separately. An admin password therefore unlocks the user, admin and service
                // fields but not these two.
                FactoryEnabled = await pm.CheckFactoryPassword(CurrentPassword.Password);
                // Emptying the locked fields stops CheckCanSave from counting text the user can no
                // longer edit, so Save cannot write the password of a locked role.
                if(!FactoryEnabled)
                {
                    SetupPassword.Password = "";
                    FactoryPassword.Password = "";
                }
                if (!EnableAdminPassword)
                {
                    AdminPassword.Password = "";
                }
                if (!EnableServicePassword)
                {
                    ServicePassword.Password = "";
                }
                if (!EnableUserPassword)
                {
                    UserPassword.Password = "";
                }
                CheckCanSave();
                
                CurrentPassword.Entry.CursorPosition = pos;
                CurrentPassword.Entry.Focus();
            }
        }

        public bool EnableAdminPassword
        {
            get
            {
                return _EnableAdminPassword;
            }
            set
            {
                // EditEnabled is set even when SetProperty reports no change, so the entry always
                // matches the flag; Open relies on this when it sets the flags to false.
                SetProperty(ref _EnableAdminPassword, value);
                AdminPassword.EditEnabled = _EnableAdminPassword;
            }
        }

        public bool EnableServicePassword
        {
            get
            {
                return _EnableServicePassword;
            }
            set
            {
                SetProperty(ref _EnableServicePassword, value);
                ServicePassword.EditEnabled = _EnableServicePassword;
            }
        }

        public bool EnableUserPassword
        {
            get
            {
                return _EnableUserPassword;
            }
            set
            {
                SetProperty(ref _EnableUserPassword, value);
                UserPassword.EditEnabled = _EnableUserPassword;
            }
        }

        public bool FactoryEnabled
        {
            get { return _FactoryEnabled; }
            set
            {
                // One flag controls both the factory entry and the setup entry.
                SetProperty(ref _FactoryEnabled, value);
                FactoryPassword.EditEnabled = _FactoryEnabled;
                SetupPassword.EditEnabled = _FactoryEnabled;
            }
        }
    }
}
