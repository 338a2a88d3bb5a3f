/*
 * A switch with a caption, a help line under it and On/Off captions beside it, all bindable.
 * The inner switch and isToggled follow each other both ways.
 */
using Xamarin.Forms;

namespace UIBits.Controls
{
    public partial class SwitchWithHelp : ContentView
    {
        /// <summary>
        /// Text and HelpText default to empty, so the caption and help line start blank until a
        /// page sets them.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(SwitchWithHelp), string.Empty);
        public static readonly BindableProperty HelpTextProperty = BindableProperty.Create(nameof(HelpText), typeof(string), typeof(SwitchWithHelp), string.Empty);
        /// <summary>
        /// OnText and OffText default to the English "On" and "Off"; a page that needs other
        /// captions must set them.
        /// </summary>
        public static readonly BindableProperty OnTextProperty = BindableProperty.Create(nameof(OnText), typeof(string), typeof(SwitchWithHelp), "On");
        public static readonly BindableProperty OffTextProperty = BindableProperty.Create(nameof(OffText), typeof(string), typeof(SwitchWithHelp), "Off");
        /// <summary>
        /// Binds two way by default, so a binding on isToggled that names no mode writes the user's
        /// switch change back to its source. Bindings and XAML must use the lower-case name as it
        /// stands.
        /// </summary>
        public static readonly BindableProperty isToggledProperty = BindableProperty.Create(nameof(isToggled), typeof(bool), typeof(SwitchWithHelp), false, BindingMode.TwoWay);

        public SwitchWithHelp()
        {
            InitializeComponent();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public string HelpText
        {
            get { return (string)GetValue(HelpTextProperty); }
            set { SetValue(HelpTextProperty, value); }
        }

        public string OnText
        {
            get { return (string)GetValue(OnTextProperty); }
            set { SetValue(OnTextProperty, value); }
        }

        public string OffText
        {
            get { return (string)GetValue(OffTextProperty); }
            set { SetValue(OffTextProperty, value); }
        }

        /// <summary>
        /// The wrapper only gets and sets the bindable value; bindings set that value directly, so
        /// any logic added to this setter would be skipped for bound changes.
        /// </summary>
        public bool isToggled
        {
            get { return (bool)GetValue(isToggledProperty); }
            set { SetValue(isToggledProperty, value); }
        }
    }
}
