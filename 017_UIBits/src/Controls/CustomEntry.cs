/*
 * An entry that trims its text back to MaxLength whenever a change makes it longer, and that adds
 * a bindable Padding property.
 */
using Xamarin.Forms;

namespace UIBits.Controls
{
    public class CustomEntry:Entry
    {
        public CustomEntry()
        {
            this.TextChanged += CustomEntry_TextChanged;
        }
        //**************************TEXT FOR entry*************************************
        private void CustomEntry_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A MaxLength of zero or less turns trimming off. With MaxLength 5, pasting "abcdefg"
            // leaves "abcde". The reassignment raises TextChanged again, and that event ends here
            // because the length is no longer too long.
            if(this.MaxLength>0)
            if (!string.IsNullOrEmpty(e.NewTextValue))
            {
                if (e.NewTextValue.Length > this.MaxLength)
                {
                   ((Entry)sender).Text = e.NewTextValue.Substring(0, this.MaxLength);
                }
            }
        }
        public static readonly BindableProperty PaddingProperty =
       BindableProperty.Create(nameof(Padding), typeof(Thickness), typeof(CustomEntry), new Thickness());

        public Thickness Padding
        {
            get { return (Thickness)GetValue(PaddingProperty); }
            set { SetValue(PaddingProperty, value); }
        }

    }
}
