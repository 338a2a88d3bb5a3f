/*
 * Converts between fixed-width ASCII byte fields and strings, and checks that a string holds only
 * letters, digits, underscores and spaces.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CommonComms
{
    public static class StringExtensions
    {
        public static string ByteToString(this byte[] b, int offset, int length)
        {
            // Null input, zero length, or a range running past the buffer gives an empty string
            // instead of an exception.
            if (b == null || length == 0 || b.Length < offset + length)
            {
                return string.Empty;
            }
            // Strips NULs and trailing whitespace, so the bytes "AB  \0\0" read as "AB".
            return Encoding.ASCII.GetString(b, offset, length).Trim('\0').TrimEnd().Trim('\0');
        }

        public static string UntrimmedByteToString(this byte[] b, int offset, int length)
        {
            if (b == null || length == 0 || b.Length < offset + length)
            {
                return string.Empty;
            }
            return Encoding.ASCII.GetString(b, offset, length);
        }


        public static byte[] GetBytes(this string str, int maxlength)
        {
            // Right-trims, pads with NULs and cuts to maxlength, so "AB " with 4 gives the bytes
            // A, B, 0, 0.
            string s = str.TrimEnd().PadRight(maxlength, '\0').Substring(0, maxlength);
            return Encoding.ASCII.GetBytes(s);
        }

        public static string ValidatePathString(this string str, string def)
        {
            if (string.IsNullOrEmpty(str))
                return def;
            // Requires at least one character, and each must be a letter, digit, underscore or
            // space; anything else yields def.
            Regex r = new Regex("^[0-9a-zA-Z_ ]+$");
            if (!r.IsMatch(str))
                return def;

            return str;
        }

        public static string ValidateSerialString(this string str, string def)
        {
            if (String.IsNullOrEmpty(str))
                return def;
            Regex r = new Regex("^[0-9a-zA-Z_ ]+$");
            if (!r.IsMatch(str))
                return def;
            
            return str;
        }
    }
}
