/*
 * String helpers for truncation, trimmed comparison, conversion to a LanguageExt Option, digit
 * removal, regex replacement and null-or-empty checks.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Extensions
{
    public static class StringExtension
    {
        /// <summary>
        /// Null and empty input come back unchanged, so null stays null. Otherwise it keeps the
        /// first maxLength characters; for example, ("abcdef", 3) gives "abc".
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            return string.IsNullOrEmpty(value) ? value : value.Substring(0, Math.Min(value.Length, maxLength));
        }

        public static bool EqualsTrim(this string value, string otherString)
        {
            // Either side being null gives false, even when both are null.
            return otherString != null && value != null && value.Trim().Equals(otherString.Trim());
        }

        public static Option<string> ToOptionIfNotEmpty(this string value)
        {
            return string.IsNullOrEmpty(value) ? Option<string>.None: value;
        }

        public static string RemoveDigits(this string stringWithDigits, int maxLength)
        {
            var stringBuilder = new StringBuilder(maxLength);
            for (var i = 0; i < stringWithDigits.Length; i++)
            {
                // Char codes 48 to 57 are '0' to '9', so only ASCII digits are dropped. Collection
                // stops once maxLength characters are kept; for example, ("a1b2c3", 2) gives "ab".
                if (stringWithDigits[i] < 48 || stringWithDigits[i] > 57)
                {
                    stringBuilder.Append(stringWithDigits[i]);
                    if (stringBuilder.Length == maxLength)
                        break;
                }
            }

            return stringBuilder.ToString();
        }

        public static string RegexReplace(this string value, string pattern, string replacement)
        {
            return Regex.Replace(value, pattern, replacement);
        }

        public static bool IsNullOrEmpty(this string value)
        {
            // A null value short-circuits before Equals, so this returns true for null instead of
            // throwing.
            return value.IsNull() || value.Equals(string.Empty);
        }

        public static bool IsNotEmpty(this string value)
        {
            return !value.IsNullOrEmpty();
        }
    }
}
