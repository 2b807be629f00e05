/*
 * DateTime helpers built on DateTimeUtils: truncation to whole seconds, full-precision formatting,
 * and checks against the SQL Compact default date.
 */
using System;
using ZaldaLor.Synchronizer.Context;
namespace ZaldaLor.Synchronizer.Helpers {
    public static class DateTimeExtensions
    {
        /*
         * Cut ticks (100 ns values) and miliseconds
         */
         public static DateTime TruncateToSeconds(this DateTime date)
         {
             // Subtracting Ticks mod TicksPerSecond drops milliseconds and sub-millisecond ticks
             // while keeping Kind; for example, 12:00:05.678 becomes 12:00:05.
             return new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond, date.Kind);
         }

         public static string ToFullPrecisionString(this DateTime date)
         {
            return date.ToString(DateTimeUtils.FullPrecisionDateFormat);
         }

		public static bool IsSqlCompactDefault(this DateTime date)
        {
            // Unspecified values are compared as they are, while Local and Utc values are
            // converted to UTC first. DateTime equality compares ticks only, not Kind.
            return DateTimeUtils.GetSqlCompactDefault() == (date.Kind == DateTimeKind.Unspecified ? date : date.ToUniversalTime());
        }

        public static string GetDateAsString(this DateTime date, string format)
        {
            // A value equal to the default date formats as an empty string, so it is treated as
            // unset.
            return date.IsSqlCompactDefault() ? "" : date.ToString(format);
        }

        public static DateTime CeilToSqlMinimum(this DateTime date)
        {
            // Earlier dates are raised to the default date; the comparison ignores Kind.
            return date < DateTimeUtils.GetSqlCompactDefault() ? DateTimeUtils.GetSqlCompactDefault() : date;
        }
     }
 }
