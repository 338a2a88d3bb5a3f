/*
 * A numeric entry that filters keystrokes to a plain number with at most
 * MaximumNumberDecimalDigits decimals. On Completed, on losing focus, or through EnterCommand, it
 * parses the text, clamps it to Minimum and Maximum, rounds it, and writes both Value and the
 * formatted Text. Value binds two-way by default. Setting Value, or changing either digit count,
 * rewrites Text with the "F" format for MaximumNumberDecimalDigits in the current culture. Setting
 * MaximumNumberDecimalDigits also sets RoundingDecimalDigits to the same number.
 */
using System;
using System.Windows.Input;

using Xamarin.Forms;

using System.Text.RegularExpressions;

using System.Globalization;

namespace UIBits.Controls
{

    public class CustomNumericTextBox : Entry
    {
        public static readonly BindableProperty EnterCommandProperty =
            BindableProperty.Create(propertyName: "EnterCommand", returnType: typeof(ICommand), declaringType: typeof(CustomNumericTextBox), defaultValue: default(ICommand), defaultBindingMode: BindingMode.OneWay);

        public ICommand EnterCommand
        {
            get { return (ICommand)GetValue(EnterCommandProperty); }
            set { SetValue(EnterCommandProperty, value); }
        }

        public CustomNumericTextBox()
        {
            this.Keyboard = Keyboard.Numeric;
            this.TextChanged += OnTextChanged;
            Completed += OnCompleted;
            Unfocused += OnUnfocused;
            // By default the command runs the same check as Completed and Unfocused. Binding
            // another command replaces it.
            EnterCommand = new Command(() => {
                CheckInput();
            });
        }

        private void OnUnfocused(object sender, FocusEventArgs e)
        {
            CheckInput();
        }

        /// <summary>
        /// Negative digits round to tens, hundreds and so on. With digits -2, 1250 becomes 12.5,
        /// rounds away from zero to 13 and returns 1300. Midpoints always round away from zero, so
        /// 2.5 with digits 0 gives 3.
        /// </summary>
        private double DoubleRound(double value, int digits)
        {
            if (digits >= 0)
            {
                return Math.Round(value, digits, MidpointRounding.AwayFromZero);
            }

            digits = Math.Abs(digits);

            double valueDividedByPowerOfTen = value / Math.Pow(10, digits);

            valueDividedByPowerOfTen = Math.Round(valueDividedByPowerOfTen, 0, MidpointRounding.AwayFromZero);

            return valueDividedByPowerOfTen * Math.Pow(10, digits);
        }
        private void CheckInput()
        {
            // When the culture uses a comma, a typed point is changed to a comma so that either
            // separator parses. In point cultures a typed comma is changed to a point.
            string decsep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            string Test = this.Text;
            if (this.Text == null) Test = string.Empty;
            if (decsep == "," && Test.Contains("."))
            {
                Test = Test.Replace(".", ",");
            }
            else if (decsep == "." && Test.Contains(","))
            {
                Test = Test.Replace(",", ".");
            }
            bool wrongOne = false;
            // Text that does not parse, including empty text, sets Value to Minimum, and the Value
            // setter then rewrites Text from it.
            if (double.TryParse(Test, out double ResultEntry))
            {
                // Minimum is checked before Maximum, so Maximum wins when the two overlap. With
                // Minimum 10, Maximum 5 and input 7, the value becomes 10 and then 5.
                if (ResultEntry < this.Minimum)
                {
                    ResultEntry = this.Minimum;
                    wrongOne = true;
                }
                if (ResultEntry > this.Maximum)
                {
                    ResultEntry = this.Maximum;
                    wrongOne = true;
                }

                // Example with Minimum 0, Maximum 100 and both digit counts 2: input "3.456"
                // rounds to 3.46, Text becomes "3.46" and Value becomes 3.46. Setting Value writes
                // the same text once more.
                ResultEntry = DoubleRound(ResultEntry, this.RoundingDecimalDigits);
                this.Text = ResultEntry.ToString("F" + this.MaximumNumberDecimalDigits);
                this.Value = ResultEntry;
            }
            else
            {
                this.Value = this.Minimum;
            }
        }
        private void OnCompleted(object sender, EventArgs e)
        {
            CheckInput();
        }

        public static readonly BindableProperty PaddingProperty =
        BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(CustomNumericTextBox), new Thickness());

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }


        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.NewTextValue))
            {
                string decsep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                // The pattern allows an optional leading plus, then digits with at most one point
                // or comma, then up to MaximumNumberDecimalDigits further digits. A minus sign
                // never matches. With 2 digits, "12,34" passes, while "12.345" fails and the
                // previous text is restored.
                string patt = @"^[+]?(?:\d*[.,]?)?[0-9]{0," + this.MaximumNumberDecimalDigits + @"}$";
                Regex regex = new Regex(patt);
                if (!regex.IsMatch(e.NewTextValue))
                    ((Entry)sender).Text = e.OldTextValue;

                bool wrongOne = false;
                string Test = ((Entry)sender).Text;
                // In a comma culture the typed point is swapped inside the entry itself. This
                // raises TextChanged once more, with text that still matches the pattern.
                if (Test != null && decsep == "," && Test.Contains("."))
                {
                    Test = Test.Replace(".", ",");
                    ((Entry)sender).Text = Test;
                }
            }

        }

        public static readonly BindableProperty ValueChangeModeProperty =
            BindableProperty.Create(nameof(ValueChangeMode), typeof(string), typeof(CustomNumericTextBox), string.Empty);

        public string ValueChangeMode
        {
            get
            {
                return (string)GetValue(ValueChangeModeProperty);
            }
            set
            {
                SetValue(ValueChangeModeProperty, value);
            }
        }

        /// <summary>
        /// Both limits default to 0.0. They are applied only by CheckInput, not while typing and
        /// not when Value is set directly.
        /// </summary>
        public static readonly BindableProperty MinimumProperty =
    BindableProperty.Create(nameof(Minimum), typeof(double), typeof(CustomNumericTextBox), 0.0);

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
    BindableProperty.Create(nameof(Maximum), typeof(double), typeof(CustomNumericTextBox), 0.0);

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

        /// <summary>
        /// Changing the rounding count only reformats the current Value with
        /// MaximumNumberDecimalDigits. It does not round Value itself.
        /// </summary>
        static void RoundingDecimalDigitsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            CustomNumericTextBox customizedNumericTextBox = bindable as CustomNumericTextBox;
            customizedNumericTextBox.Text = customizedNumericTextBox.Value.ToString("F" + customizedNumericTextBox.MaximumNumberDecimalDigits);
        }

        public static readonly BindableProperty RoundingDecimalDigitsProperty =
            BindableProperty.Create(propertyName: nameof(RoundingDecimalDigits),
                returnType: typeof(int),
                declaringType: typeof(CustomNumericTextBox),
                defaultValue: default(int), defaultBindingMode: BindingMode.OneWay, propertyChanged: RoundingDecimalDigitsPropertyChanged);

        public int RoundingDecimalDigits
        {
            get { return (int)GetValue(RoundingDecimalDigitsProperty); }
            set
            {
                SetValue(RoundingDecimalDigitsProperty, value);
            }
        }

        static void MaximumNumberDecimalDigitsPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            CustomNumericTextBox customizedNumericTextBox = bindable as CustomNumericTextBox;
            customizedNumericTextBox.RoundingDecimalDigits = (int)newValue;
            customizedNumericTextBox.Text = customizedNumericTextBox.Value.ToString("F" + customizedNumericTextBox.MaximumNumberDecimalDigits);
        }

        public static readonly BindableProperty MaximumNumberDecimalDigitsProperty =
            BindableProperty.Create(propertyName: nameof(MaximumNumberDecimalDigits),
                returnType: typeof(int),
                declaringType: typeof(CustomNumericTextBox),
                defaultValue: default(int), defaultBindingMode: BindingMode.OneWay, propertyChanged: MaximumNumberDecimalDigitsPropertyChanged);

        public int MaximumNumberDecimalDigits
        {
            get { return (int)GetValue(MaximumNumberDecimalDigitsProperty); }
            set
            {
                SetValue(MaximumNumberDecimalDigitsProperty, value);
            }
        }

        /// <summary>
        /// Runs only when Value actually changes. The setter below always rewrites Text, so
        /// assigning an unchanged 3 still turns "3" into "3.00" with two digits.
        /// </summary>
        static void ValuePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            CustomNumericTextBox customizedNumericTextBox = bindable as CustomNumericTextBox;
            customizedNumericTextBox.Text = ((double)newValue).ToString("F" + customizedNumericTextBox.MaximumNumberDecimalDigits);
        }

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(propertyName: nameof(Value),
                returnType: typeof(double),
                declaringType: typeof(CustomNumericTextBox),
                defaultValue: default(double),
                defaultBindingMode: BindingMode.TwoWay,
                propertyChanged: ValuePropertyChanged);

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set
            {
                SetValue(ValueProperty, value);
                this.Text = value.ToString("F" + this.MaximumNumberDecimalDigits);
            }
        }
    }
}
