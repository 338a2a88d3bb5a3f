/*
 * Asks for the Setup password before a factory reset. Every change to the entry's Password
 * property is checked with PasswordManager for the Setup use, and the result enables or disables
 * Next. Next stops the enforcer ping when this unit is an enforcer, hides the keyboard, resets the
 * stored data, sets the device type to -1 and goes home, in that order. Open clears and masks the
 * entry and disables Next each time the page is shown.
 */
using System;
using System.Linq.Expressions;
using Language.ResX;
using Compliance.Data;
using ComplianceData;
using ComplianceInterfaces;
using UIBits.Controls;
using Xamarin.Forms;
using Compliance.ViewModels;
using USBComms;

namespace ComplianceLib.ViewModels.InstallViewModels
{
    public class ChangeFunctionPasswordViewModel : BaseViewWithBackModel
    {

        #region Private Variables


        private bool _NextEnabled;
        #endregion

        #region Public Collections and Commands
        public Command Next { get; set; }
        public PasswordEntryModel Password { get; set; }

        #endregion

        public ChangeFunctionPasswordViewModel() : base()
        {
            Password = new PasswordEntryModel();
            // Subscribed once in the constructor and never removed, so the check runs for as long
            // as this view model lives, not just while the page is open.
            Password.PropertyChanged += Password_PropertyChanged;

            Title = AppResources.Change_Function;

            Back = new Command(() => 
            {

                // Back and Exit both hide the keyboard first, so it does not stay up over the next
                // page.
                DependencyService.Get<IKeyboardHelper>().HideKeyboard();

                // Returns to the application settings page, passing that menu entry as its page
                // data.
                _pageContainer.LoadContent(Compliance.PageFactory.Instance.GetView<Views.ApplicationSettingsView>(), Menu.Menu.GetItem(AppResources.Application_Setting));

            });

            Exit = new Command(() =>
            {
                DependencyService.Get<IKeyboardHelper>().HideKeyboard();

                LoadHomeView(true);
            });

            Next = new Command(async () =>
            {
                if (ComplianceData.Globals.IsEnforcer)
                {
                    PingEnforcer.Instance.Stop();
                }

                DependencyService.Get<IKeyboardHelper>().HideKeyboard();

                // The reset is awaited before the device type is changed and the home view loads,
                // so those steps run only after it has finished.
                await Compliance.Data.Factory.FactoryReset();

                await ComplianceData.Globals.SetDeviceType(-1);
                LoadHomeView(true);
            }, () =>
            {
                return NextEnabled;
            });
        }

        /// <summary>
        /// The password is checked on every keystroke. Next is enabled only while the text passes
        /// the Setup check.
        /// </summary>
        private async void Password_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Password")
            {
                var pm = new ComplianceData.PasswordManager();
                var accesslevel = await pm.CheckPassword(Password.Password, ComplianceData.Password.PasswordUses.Setup);
                // The cursor position is read after the await, so it reflects the entry when the
                // check returns, not when the key was pressed.
                var cur_pos = Password.Entry.CursorPosition;
                // CheckPassword's boolean result is assigned directly, so a failed check disables
                // Next again straight away.
                NextEnabled = accesslevel;
                // reset cursor position (popup does not know whether system or user changed the entry text)
                Password.Entry.CursorPosition = cur_pos;
                Password.Entry.Focus();
            }
        }

        #region abstract class override functions

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            Password.Password = "";
            Password.HidePassword = true;
            Password.EditEnabled = true;
            // Forced false so Next stays disabled until a newly typed password passes the check.
            NextEnabled = false;
        }

        #endregion

        #region Properties
        public bool NextEnabled
        {
            get { return _NextEnabled; }
            set
            {
                SetProperty(ref _NextEnabled, value);
                // Called on every set, even an unchanged one, so the command always re-queries
                // NextEnabled.
                Next.ChangeCanExecute();
            }
        }

        #endregion
    }

}
