/*
 * Every change to the entered password checks it and stores the resulting access level, factory
 * flag and service flag in private fields. Next copies them to Globals and swaps the popup for the
 * menu of that level. Back, Exit and About clear the globals back to None. Back and Exit then
 * close the popup, while About first loads the about view into the main container. Open clears the
 * entry and disables Next, and the EnableNext setter re-evaluates Next's CanExecute.
 */
using System;
using System.ComponentModel;
using ComplianceData;
using Compliance.Interfaces;
using Compliance.ViewModels.Menu;
using ComplianceInterfaces;
using Xamarin.Forms;
using static ComplianceData.Password;
using UIBits;
using UIBits.Controls;
using ComplianceData;
using ComplianceLib.ViewModels.Menu;
using ComplianceLib.Views.Menu;

namespace Compliance.ViewModels.Menu
{
    /// <summary>
    /// Password gate for the setup menu; the access level is only granted when Next is pressed, and
    /// every other way out resets it to None.
    /// </summary>
    public class MenuPasswordViewModel : BaseViewWithBackModel
    {
        bool _EnableNext;

        /// <summary>
        /// The results of the latest password check stay here until Next copies them to Globals.
        /// </summary>
        PasswordUses _usage;
        bool _isFactory;
        bool _isService;

        public Command Next { get; set; }
        public Command About { get; set; }
        public PasswordEntryModel Password { get; set; }

        public MenuPasswordViewModel()
        {
            AboutButtonImage = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.About.png");

            Password = new PasswordEntryModel();
            // Subscribing here means every change to the entry's Password property runs a fresh
            // check.
            Password.PropertyChanged += Password_PropertyChanged;

            Title = "Setup Menu";

            Exit = new Command(() =>
            {
                Globals.IsFactoryAccess = false;
                Globals.IsServiceAccess = false;
                Globals.AccessLevel = PasswordUses.None;
                _pageContainer.PopdownContent();
            });

            Back = new Command(() =>
                {
                    Globals.IsFactoryAccess = false;
                    Globals.IsServiceAccess = false;
                    Globals.AccessLevel = PasswordUses.None;
                    _pageContainer.PopdownContent();
                });

            Next = new Command(
            () =>
            {
                // close keyboard
                var keyHelper = DependencyService.Get<IKeyboardHelper>();
                // DependencyService.Get returns null when no IKeyboardHelper is registered, and
                // the null-conditional call then skips hiding the keyboard.
                keyHelper?.HideKeyboard();

                Globals.AccessLevel = _usage;
                Globals.IsFactoryAccess = _isFactory;
                Globals.IsServiceAccess = _isService;

                // display correct menu
                var menu = ComplianceLib.ViewModels.Menu.Menu.GetMenu(_usage);
                _pageContainer.SetPopupContent(
                    Compliance.PageFactory.Instance.GetView<MenuView>(), menu);
            },
            () =>
            {
                return EnableNext;
            });

            About = new Command(() =>
            {
                // close keyboard
                var keyHelper = DependencyService.Get<IKeyboardHelper>();
                keyHelper?.HideKeyboard();

                Globals.IsFactoryAccess = false;
                Globals.IsServiceAccess = false;
                Globals.AccessLevel = PasswordUses.None;

                // The about view is loaded into the main container before the popup is dismissed.
                _pageContainer.LoadContent(
                    Compliance.PageFactory.Instance.GetView<ComplianceLib.Views.AboutView>(),
                    null, false);
                _pageContainer.PopdownContent();
            }
            );
        }

        async void Password_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {

            if (e.PropertyName == nameof(Password.Password))
            {
                // allow service reset
                PasswordManager pm = new PasswordManager();
                // Only Service, Setup or User can come back from this check; the factory and
                // service flags are checked separately just below.
                _usage = await pm.CheckPassword(
                    Password.Password, PasswordUses.Service, PasswordUses.Setup, PasswordUses.User
                );
                _isFactory = await pm.CheckFactoryPassword(Password.Password);
                _isService = await pm.CheckServicePassword(Password.Password);

                // The cursor position is saved before EnableNext changes and restored after it,
                // and focus is given back, so typing continues where it left off.
                int cursor_position = Password.Entry.CursorPosition;
                // For example, a password that matches none of the three uses gives None, and Next
                // stays disabled.
                EnableNext = _usage != PasswordUses.None;
                Password.Entry.CursorPosition = cursor_position;
                Password.Entry.Focus();
            }
        }

        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);

            Password.Password = "";
            Password.EditEnabled = true;
            Password.HidePassword = true;

            // Next is disabled after the entry is cleared, so it stays off until a later check
            // succeeds.
            EnableNext = false;
        }

        public bool EnableNext
        {
            get
            {
                return _EnableNext;
            }
            set
            {
                SetProperty(ref _EnableNext, value);
                // This runs on every set, even an unchanged one, so Next's enabled state always
                // follows the field.
                Next.ChangeCanExecute();
            }
        }

        ImageSource _AboutButtonImage;
        public ImageSource AboutButtonImage
        {
            get
            {
                return _AboutButtonImage;
            }
            set
            {
                SetProperty(ref _AboutButtonImage, value);
            }
        }
    }
}
