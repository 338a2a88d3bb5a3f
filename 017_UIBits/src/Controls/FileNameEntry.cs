/*
 * Limits an entry to letters, digits, spaces and underscores: each text change is matched against
 * that set, and a change that fails is undone by restoring the previous text.
 */
using System;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace UIBits.Controls
    {
    public class FileNameEntry : CustomEntry
        {
        public FileNameEntry()
            {
            TextChanged += FileNameEntry_TextChanged;
            }

        private void FileNameEntry_TextChanged(Object sender, TextChangedEventArgs e)
            {
            // Empty text is never checked, so clearing the field is never undone here.
            if (!String.IsNullOrEmpty(e.NewTextValue))
                {
                String RegExSequence = "^[0-9 a-zA-Z_]+$";
                Regex RegularExpressionMatch = new Regex(RegExSequence);

                if (!RegularExpressionMatch.IsMatch(e.NewTextValue))
                    {
                    (sender as Entry).Text = e.OldTextValue;
                    }
                }
            }
        }
    }
