// Stand-in for the Syncfusion numeric text box (SfNumericTextBox): an entry whose text is read as a number into Value, raising ValueChanged.
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Syncfusion.SfNumericTextBox.XForms
{
    /// <summary>
    /// Text that reads as a number sets Value; setting Value shows it as text. A change of Value
    /// raises ValueChanged.
    /// </summary>
    public class SfNumericTextBox : Entry
    {
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double), typeof(SfNumericTextBox), 0.0, BindingMode.TwoWay, propertyChanged: OnValueChanged);

        public SfNumericTextBox()
        {
            Keyboard = Keyboard.Numeric;
            TextChanged += (s, e) =>
            {
                if (double.TryParse(e.NewTextValue, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
                {
                    Value = value;
                }
            };
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public event EventHandler ValueChanged;

        private static void OnValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfNumericTextBox box = (SfNumericTextBox)bindable;
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double shown) || shown != (double)newValue)
            {
                box.Text = ((double)newValue).ToString(CultureInfo.CurrentCulture);
            }
            box.ValueChanged?.Invoke(box, EventArgs.Empty);
        }
    }
}
