/*
 * Limits an entry to the digits 0 to 9 by restoring the previous text whenever a change brings in
 * any other character.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace UIBits.Controls
    {
    public class NumberEntry : CustomEntry
        {
        public NumberEntry()
            {
            TextChanged += NumberEntry_TextChanged;
            }

        private void NumberEntry_TextChanged(Object sender, TextChangedEventArgs e)
            {
            if (!String.IsNullOrEmpty(e.NewTextValue))
                {
                // No sign, decimal point or space is allowed, so "-5" or "1.5" is rejected.
                String RegExSequence = "^[0-9]+$";
                Regex RegularExpressionMatch = new Regex(RegExSequence);

                if (!RegularExpressionMatch.IsMatch(e.NewTextValue))
                    {
                    (sender as Entry).Text = e.OldTextValue;
                    }
                }
            }
        }
    }
