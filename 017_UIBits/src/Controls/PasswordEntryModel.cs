/*
 * The state behind a PasswordEntry: the typed password, whether it is hidden and whether it can be
 * edited, each raising PropertyChanged when it changes. Entry is the control's text box, set when
 * the model is given to a PasswordEntry, so that a caller can keep the caret and focus.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace UIBits.Controls
{
    public class PasswordEntryModel : INotifyPropertyChanged
    {
        private string _password = string.Empty;
        private bool _hidePassword = true;
        private bool _editEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public Entry Entry { get; set; }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password == value)
                    return;
                _password = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Password)));
            }
        }

        public bool HidePassword
        {
            get { return _hidePassword; }
            set
            {
                if (_hidePassword == value)
                    return;
                _hidePassword = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HidePassword)));
            }
        }

        public bool EditEnabled
        {
            get { return _editEnabled; }
            set
            {
                if (_editEnabled == value)
                    return;
                _editEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EditEnabled)));
            }
        }
    }
}
