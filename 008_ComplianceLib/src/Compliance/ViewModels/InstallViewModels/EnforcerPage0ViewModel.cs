/*
 * Gates enforcer setup behind a password. Each change to the Password text of the
 * PasswordEntryModel is checked asynchronously against the Setup password, and the result sets
 * EnableNext. Open clears and hides the entry and turns EnableNext off, so the gate starts closed
 * each time the page opens. Next loads EnforcerPage1 without page data, so that page loads its
 * config from storage.
 */
using System;

using Xamarin.Forms;

using Compliance.Data;
using Compliance.Views.InstallViews;

using UIBits;
using UIBits.Controls;

using ComplianceData;

using Language.ResX;

using ComplianceInterfaces;
using ComplianceDebug;

using System.ComponentModel;

namespace Compliance.ViewModels.InstallViewModels
{
    /// <summary>
    /// Password gate before enforcer setup; Next is enabled only while the entered password passes
    /// the Setup check.
    /// </summary>
    public class EnforcerPage0ViewModel : BaseViewModel
    {
        public Command Next { get; set; }
        public UIBits.Controls.PasswordEntryModel Password { get; set; }

        public EnforcerPage0ViewModel()
        {
            // Open later sets EnableNext to false, so this starting value does not last once the
            // page opens.
            EnableNext = true;

            Password = new UIBits.Controls.PasswordEntryModel();
            Password.PropertyChanged += Password_PropertyChanged;

            this.Next = new Command(async () =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<EnforcerPage1>());
            });
            this.Exit = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
            this.Back = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
        }
        private async void Password_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Password")
            {
                bool correct = await new PasswordManager().CheckPassword(Password.Password, ComplianceData.Password.PasswordUses.Setup);
                // The cursor position is captured before EnableNext changes and restored
                // afterwards, and focus returns to the entry, so typing continues at the same
                // place.
                int cursorPosition = Password.Entry.CursorPosition;
                EnableNext = correct;
                Password.Entry.CursorPosition = cursorPosition;
                Password.Entry.Focus();
            }
        }

        public override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            Password.Password = "";
            Password.HidePassword = true;
            Password.EditEnabled = true;
            EnableNext = false;
        }

        bool _EnableNext;
        public bool EnableNext
        {
            get => _EnableNext;
            set
            {
                SetProperty(ref _EnableNext, value);
            }
        }
    }
}
