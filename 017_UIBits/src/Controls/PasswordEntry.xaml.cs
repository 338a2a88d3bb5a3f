/*
 * A password box with a button that shows or hides the text. Its state lives in the
 * PasswordEntryModel given to Model: the box edits Password and follows HidePassword and
 * EditEnabled, and the model gets the box back as its Entry. PickerStyle styles the frame,
 * PickerTextStyle the box and ButtonStyle the button.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace UIBits.Controls
{
    public partial class PasswordEntry : ContentView
    {
        public static readonly BindableProperty PickerStyleProperty = BindableProperty.Create(nameof(PickerStyle), typeof(Style), typeof(PasswordEntry));
        public static readonly BindableProperty PickerTextStyleProperty = BindableProperty.Create(nameof(PickerTextStyle), typeof(Style), typeof(PasswordEntry));
        public static readonly BindableProperty ButtonStyleProperty = BindableProperty.Create(nameof(ButtonStyle), typeof(Style), typeof(PasswordEntry));

        private PasswordEntryModel _model;

        public PasswordEntry()
        {
            InitializeComponent();
        }

        public Style PickerStyle
        {
            get { return (Style)GetValue(PickerStyleProperty); }
            set { SetValue(PickerStyleProperty, value); }
        }

        public Style PickerTextStyle
        {
            get { return (Style)GetValue(PickerTextStyleProperty); }
            set { SetValue(PickerTextStyleProperty, value); }
        }

        public Style ButtonStyle
        {
            get { return (Style)GetValue(ButtonStyleProperty); }
            set { SetValue(ButtonStyleProperty, value); }
        }

        public PasswordEntryModel Model
        {
            get { return _model; }
            set
            {
                _model = value;
                _model.Entry = entry;
                _model.PropertyChanged += Model_PropertyChanged;
                grid.BindingContext = _model;
                ShowEye();
            }
        }

        private void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PasswordEntryModel.HidePassword))
                ShowEye();
        }

        /// <summary>
        /// A hidden password shows the crossed eye, a shown one the open eye.
        /// </summary>
        private void ShowEye()
        {
            btnShow.ImageSource = ImageFactory.Instance.GetImage(_model.HidePassword ? "UIBits.Assets.ic_eye_hide.png" : "UIBits.Assets.ic_eye.png");
        }

        private void btnShow_Clicked(object sender, EventArgs e)
        {
            _model.HidePassword = !_model.HidePassword;
        }
    }
}
