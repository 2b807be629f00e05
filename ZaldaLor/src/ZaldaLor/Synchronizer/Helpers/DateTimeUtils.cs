/*
 * Holds the date formats and the SQL Compact default date that DateTimeExtensions compares
 * against, and parses full-precision strings independently of culture.
 */
using System;
using System.Globalization;

namespace ZaldaLor.Synchronizer.Helpers
{
    public static class DateTimeUtils
    {
        public const string FullPrecisionDateFormat = "yyyy-MM-dd HH\\:mm\\:ss.fffffff";
        public const string InitialSyncDateFormat = "yyyy-MM-ddTHH\\:mmK";

        private static readonly DateTime sqlCompactDefault = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime FromFullPrecisionString(string str)
        {
            // ParseExact throws FormatException unless the string has exactly seven fraction
            // digits in the full-precision layout.
            return DateTime.ParseExact(str, FullPrecisionDateFormat, CultureInfo.InvariantCulture);
        }

        public static DateTime GetSqlCompactDefault() { return sqlCompactDefault; }
     }
}
