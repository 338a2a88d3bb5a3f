/*
 * Limits an entry to letters, digits, spaces and the punctuation _ . - ! @ # $ % ^ * | ' by
 * undoing any text change that adds another character.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace UIBits.Controls
    {
    public class NameEntry : CustomEntry
        {
        public NameEntry()
            {
            TextChanged += NameEntry_TextChanged;
            }

        private void NameEntry_TextChanged(Object sender, TextChangedEventArgs e)
            {
            if (!String.IsNullOrEmpty(e.NewTextValue))
                {
                String RegExSequence = "^[0-9 a-zA-Z_.\\-!@#\\$%\\^\\*\\|']+$";
                Regex RegularExpressionMatch = new Regex(RegExSequence);

                // Typing "Jo&" after "Jo" fails here and restores "Jo".
                if (!RegularExpressionMatch.IsMatch(e.NewTextValue))
                    {
                    (sender as Entry).Text = e.OldTextValue;
                    }
                }
            }
        }
    }
