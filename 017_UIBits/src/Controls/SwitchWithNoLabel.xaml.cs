/*
 * Wraps a switch and two caption labels loaded from markup, and exposes the toggle state and both
 * captions as bindable properties. When the user flips the inner switch, isToggled is written, and
 * its OneWayToSource binding carries the state out to the bound data. Setting isToggled in code
 * moves the inner switch to match. Setting OnText or OffText runs a changed callback that copies
 * the text into its label.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace UIBits.Controls
{
    public partial class SwitchWithNoLabel : ContentView
    {
        /// <summary>
        /// isToggled bindable property
        /// </summary>
        public static readonly BindableProperty isToggledProperty = BindableProperty.Create("isToggled", typeof(bool), typeof(SwitchWithNoLabel), false, BindingMode.OneWayToSource, null, isToggledPropertyChanged);


        /// <summary>
        /// isToggled changed event handler
        /// </summary>
        private void swOption_Toggled(object sender, ToggledEventArgs e)
        {
            // Copies the user's tap into isToggled so that the binding reports it. The setter then
            // writes the same value back to swOption, which raises no second Toggled event because
            // the value has not changed.
            isToggled = swOption.IsToggled;
        }

        private bool _isToggled = false;
        /// <summary>
        /// property isToggled of type bool
        /// </summary>
        public bool isToggled
        {
            get { return (bool)GetValue(isToggledProperty); }
            set
            {
                SetValue(isToggledProperty, value);
                _isToggled = value;
                OnPropertyChanged("isToggled");
                swOption.IsToggled = value;
            }
        }

        /// <summary>
        /// isToggled property changed delegate
        /// </summary>
        static void isToggledPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var MyView = (SwitchWithNoLabel)bindable;
            // Goes through the setter so the inner switch follows a value set by the binding or in
            // code. The nested SetValue call passes an equal value, so this callback is not raised
            // again.
            MyView.isToggled = (bool)newValue;
            MyView.swOption.IsToggled = MyView.isToggled;
        }



        /// <summary>
        /// onText bindable property
        /// </summary>
        public static readonly BindableProperty OnTextProperty = BindableProperty.Create("OnText", typeof(string), typeof(SwitchWithNoLabel), "On", BindingMode.TwoWay, null, OnTextPropertyChanged);

        /// <summary>
        /// property onText of type string
        /// </summary>
        public string OnText
        {
            get { return (string)GetValue(OnTextProperty); }
            set { SetValue(OnTextProperty, value); }
        }

        /// <summary>
        /// onText property changed delegate
        /// </summary>
        static void OnTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var MyView = (SwitchWithNoLabel)bindable;
            MyView.lblOnText.Text = newValue.ToString();
        }



        /// <summary>
        /// offText bindable property
        /// </summary>
        public static readonly BindableProperty OffTextProperty = BindableProperty.Create("OffText", typeof(string), typeof(SwitchWithNoLabel), "Off", BindingMode.TwoWay, null, OffTextPropertyChanged);

        /// <summary>
        /// property offText of type string
        /// </summary>
        public string OffText
        {
            get { return (string)GetValue(OffTextProperty); }
            set { SetValue(OffTextProperty, value); }
        }

        /// <summary>
        /// offText property changed delegate
        /// </summary>
        static void OffTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var MyView = (SwitchWithNoLabel)bindable;
            MyView.lblOffText.Text = newValue.ToString();
        }


        public SwitchWithNoLabel()
        {
            // Creates swOption and the caption labels that the setter and the callbacks write to.
            InitializeComponent();
        }
    }
}
