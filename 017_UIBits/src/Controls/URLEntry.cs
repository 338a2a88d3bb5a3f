/*
 * Limits an entry to letters, digits, spaces, underscores, slashes, backslashes, dots, colons,
 * hash and at signs, reverting any change that adds another character.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace UIBits.Controls
    {
    public class URLEntry : CustomEntry
        {
        public URLEntry()
            {
            TextChanged += URLEntry_TextChanged;
            }

        private void URLEntry_TextChanged(Object sender, TextChangedEventArgs e)
            {
            if (!String.IsNullOrEmpty(e.NewTextValue))
                {
                // The four backslashes in the C# string become one escaped backslash in the
                // pattern, so a literal backslash is allowed.
                String RegExSequence = "^[0-9 a-zA-Z_/\\\\.#@:]+$";
                Regex RegularExpressionMatch = new Regex(RegExSequence);

                if (!RegularExpressionMatch.IsMatch(e.NewTextValue))
                    {
                    (sender as Entry).Text = e.OldTextValue;
                    }
                }
            }
        }
    }
