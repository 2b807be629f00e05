using System;
using System.Reactive.PlatformServices;

namespace ZaldaLor.Synchronizer.Common.DateAndTime
{
    /// <summary>
    /// Converts clock time to whole Unix seconds.
    /// </summary>
    public static class DateAndTimeExtensions
    {
        /// <summary>
        /// A UTC-kind DateTime converts with a zero offset, so the epoch is the UTC
        /// midnight of 1970-01-01.
        /// </summary>
        private static readonly DateTimeOffset UnixEpoch = new DateTime(year: 1970, month: 1, day: 1, hour: 0, minute: 0, second: 0, kind: DateTimeKind.Utc);

        public static int GetEpoch(this ISystemClock clock)
        {
            // The cast truncates fractional seconds and overflows in 2038.
            return (int) (clock.UtcNow - UnixEpoch).TotalSeconds;
        }
    }
}
