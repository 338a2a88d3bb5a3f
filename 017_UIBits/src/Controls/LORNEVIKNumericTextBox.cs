/*
 * Keeps an Entry's text to a signed number with at most MaximumNumberDecimalDigits decimal places,
 * and ties that text to a clamped double Value. Each keystroke is checked against a pattern, and a
 * rejected edit is rolled back. When editing ends through Completed, focus loss or EnterCommand,
 * CheckInput parses the text, clamps it between Minimum and Maximum, and writes both Value and the
 * rounded text. Value, MaximumNumberDecimalDigits and CheckInput all format with "F" plus the
 * digit count, so the shown text always uses that many places.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Xamarin.Forms;

namespace UIBits.Controls
{
    public class LORNEVIKNumericTextBox : Entry
    {
        //https://stackoverflow.com/questions/44691871/xamorinentry-transparent-background-but-text-is-not-align-padding-not-working
        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }
        public static readonly BindableProperty PaddingProperty =
            BindableProperty.Create("Padding", typeof(Thickness), typeof(LORNEVIKNumericTextBox), default(Thickness), BindingMode.OneWay);

        public static readonly BindableProperty MinimumProperty =
            BindableProperty.Create("Minimum", typeof(double), typeof(LORNEVIKNumericTextBox), 0.0, BindingMode.OneWay, null, null, null, null, null);

        public double Minimum
        {
            get
            {
                return (double)GetValue(MinimumProperty);
            }
            set
            {
                SetValue(MinimumProperty, value);
            }
        }

        public static readonly BindableProperty MaximumProperty =
            BindableProperty.Create("Maximum", typeof(double), typeof(LORNEVIKNumericTextBox), 0.0, BindingMode.OneWay, null, null, null, null, null);

        public double Maximum
        {
            get
            {
                return (double)GetValue(MaximumProperty);
            }
            set
            {
                SetValue(MaximumProperty, value);
            }
        }

        public static readonly BindableProperty MaximumNumberDecimalDigitsProperty =
            BindableProperty.Create("MaximumNumberDecimalDigits", typeof(int), typeof(LORNEVIKNumericTextBox), 0, BindingMode.OneWay, null, MaximumNumberDecimalDigitsPropertyChanged, null, null, null);
        /// <summary>
        /// Reformats the current Value when the digit count changes, so Value 2.5 with the count
        /// set to 3 shows "2.500".
        /// </summary>
        private static void MaximumNumberDecimalDigitsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (LORNEVIKNumericTextBox)bindable;
            control.Text = control.Value.ToString("F" + control.MaximumNumberDecimalDigits.ToString());

        }
        public int MaximumNumberDecimalDigits
        {
            get
            {
                return (int)GetValue(MaximumNumberDecimalDigitsProperty);
            }
            set
            {
                SetValue(MaximumNumberDecimalDigitsProperty, value);
            }
        }

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create("Value", typeof(double), typeof(LORNEVIKNumericTextBox), 0.0, BindingMode.TwoWay, null, ValuePropertyChanged, null, null, null);

        /// <summary>
        /// Runs only when the stored value actually changes.
        /// </summary>
        private static void ValuePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (LORNEVIKNumericTextBox)bindable;
            control.Text = ((double)newValue).ToString("F" + control.MaximumNumberDecimalDigits.ToString());

        }

        public double Value
        {
            get
            {
                return (double)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
                // Text is also set here because assigning an unchanged value raises no
                // property-changed callback, and the text must still be rounded to the set places.
                Text = value.ToString("F" + this.MaximumNumberDecimalDigits.ToString());
            }
        }

        public LORNEVIKNumericTextBox()
        {
            this.Keyboard = Keyboard.Default;
            // Typing is only filtered as it happens; parsing and clamping wait until editing ends.
            base.TextChanged += NumberEntry_TextChanged;
            base.Completed += LORNEVIKNumericTextBox_Completed;
            base.Unfocused += LORNEVIKNumericTextBox_Unfocused;

            // Runs the same end-of-editing check as Completed and Unfocused for any caller that
            // executes the command.
            EnterCommand = new Command(() =>
            {
                CheckInput();
            });
        }

        private void LORNEVIKNumericTextBox_Unfocused(object sender, FocusEventArgs e)
        {
            CheckInput();
        }

        void CheckInput()
        {
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            string s = Text ?? string.Empty;
            // In cultures whose decimal mark is a comma, a typed dot is swapped so that TryParse
            // reads "1.5" as one and a half.
            if (sep == ",")
            {
                if (s.Contains(".")) { s = s.Replace(".", ","); }
            }
            else if (sep == ".")
            {
                // In dot cultures a typed comma is read as the decimal mark, not a group separator.
                if (s.Contains(",")) { s = s.Replace(",", "."); }
            }

            bool isQuiet = false;
            double value;
            // TryParse reads the text with the current culture.
            if (double.TryParse(s, out value))
            {
                // Minimum is applied before Maximum, so Maximum wins when they cross: with Minimum
                // 5 and Maximum 3, input 1 becomes 5 and then 3. Both default to 0, so while they
                // are unset every parsed number ends as 0.
                if (value < Minimum)
                {
                    value = Minimum;
                    isQuiet = true;
                }

                if (value > Maximum)
                {
                    value = Maximum;
                    isQuiet = true;
                }

                // Shows the value rounded, as in "3.14159" becoming "3.14" with two places, while
                // Value keeps the unrounded 3.14159.
                Text = value.ToString("F" + this.MaximumNumberDecimalDigits.ToString());
                this.Value = value;
            }
            else
            {
                // Empty or unparsable text resets to Minimum, and the Value setter rewrites the
                // text.
                Value = Minimum;
            }
        }
        private void LORNEVIKNumericTextBox_Completed(object sender, EventArgs e)
        {
            CheckInput();
        }
        public ICommand EnterCommand
        {
            get => (ICommand)GetValue(EnterCommandProperty);
            set => SetValue(EnterCommandProperty, value);
        }
        public static readonly BindableProperty EnterCommandProperty =
                    BindableProperty.Create(nameof(EnterCommand), typeof(ICommand), typeof(LORNEVIKNumericTextBox), null);


        private void NumberEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.NewTextValue))
            {
                string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                // Allows an optional sign, digits and one mark of either kind, followed by up to N
                // digits. With N of 2, "12.34" and "1234" match but "12.345" does not. With N of
                // 0, "12." matches but "12.3" does not.
                string regex = "^[+-]?(?:\\d*[.,]?)?[0-9]{0," + this.MaximumNumberDecimalDigits.ToString() + "}$";
                var rg = new Regex(regex);
                // Restoring the old text raises TextChanged again, and that old text passes this
                // check in turn.
                if (!rg.IsMatch(e.NewTextValue))
                {
                    ((Entry)sender).Text = e.OldTextValue;
                }
                var s = ((Entry)sender).Text;
                // Reads the text back after any rollback and turns a dot into a comma while
                // typing, for comma cultures only.
                if (sep == "," && s != null)
                {
                    if (s.Contains(".")) { s= s.Replace(".", ",");((Entry)sender).Text = s; }
                }
            }
        }
    }
}
