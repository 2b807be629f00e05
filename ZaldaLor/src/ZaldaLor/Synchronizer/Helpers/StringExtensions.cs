/*
 * String helpers for stripping HTML, trimming slashes, parsing, truncating and case-insensitive
 * search; most of them accept null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZaldaLor.Synchronizer.Helpers {
    public static class StringExtensions
	{
        public static string StripHtmlTags(this string text)
        {
            // Matches non-greedily from '<' to the next '>', spanning newlines; for example,
            // "a<b>c</b>" gives "ac". A null text throws.
            var regex = new Regex("<(.|\\n)+?>");
            return regex.Replace(text, "");
        }

        public static string TrimEndingSlash(this string text)
        {
            // Whitespace is trimmed first, then all trailing '/' characters; for example, " a/b//
            // " gives "a/b". Null stays null.
            return text?.Trim().TrimEnd(new[] { '/' });
        }

        public static string TrimStartBackSlash(this string text)
        {
            return text?.Trim().TrimStart(new[] { '\\' });
        }

        public static int? ToNullableInt32(this string s)
        {
            int result;
            if (int.TryParse(s, out result))
                return result;
            return null;
        }

        public static string NullableToString(this object item)
        {
            return item != null ? item.ToString() : "";
        }

        public static string Truncate(this string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) { return ""; }
            // Unlike the Extensions.StringExtension version, null and empty both return "".
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        public static string Truncate(this string value, int maxLength, string suffix)
        {
            if (string.IsNullOrEmpty(value)) { return ""; }
            // Leaves room for the suffix; for example, ("abcdefgh", 5, "...") gives "ab...". When
            // the suffix is longer than maxLength, only the suffix is returned.
            return value.Length <= maxLength ? value : value.Substring(0, Math.Max(0, maxLength - suffix.Length)) + suffix;
        }

        public static bool IsNull(this string text)
        {
            return text == null;
        }

        public static bool IsNotNull(this string text)
        {
            return text != null;
        }

        public static bool ContainsIgnoreCase(this string source, string toCheck)
        {
            // Compares with the invariant culture, ignoring case; either argument being null gives
            // false.
            return source != null && toCheck != null
                && source.IndexOf(toCheck, StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        public static string ToLowerSafe(this string s)
        {
            // ToLower uses the current culture; null stays null.
            return s?.ToLower();
        }
    }
}
