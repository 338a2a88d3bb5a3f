/*
 * Limits an entry to digits, plus signs and hash signs, undoing any text change that introduces
 * another character.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace UIBits.Controls
    {
    public class PhoneEntry : CustomEntry
        {
        public PhoneEntry()
            {
            TextChanged += PhoneEntry_TextChanged;
            }

        private void PhoneEntry_TextChanged(Object sender, TextChangedEventArgs e)
            {
            // Empty text skips the check, and the pattern does not fix where + or # may appear, so
            // "1+#2" passes.
            if (!String.IsNullOrEmpty(e.NewTextValue))
                {
                String RegExSequence = "^[0-9\\+#]+$";
                Regex RegularExpressionMatch = new Regex(RegExSequence);

                if (!RegularExpressionMatch.IsMatch(e.NewTextValue))
                    {
                    (sender as Entry).Text = e.OldTextValue;
                    }
                }
            }
        }
    }
