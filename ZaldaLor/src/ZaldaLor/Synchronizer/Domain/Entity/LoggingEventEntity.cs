/*
 * Persists a grouped log entry: a bunch of merged log events with its level, message, first and
 * last occurrence, merge count and sent state. Times are stored in UTC and exposed through
 * unmapped local-time wrappers, and the level is stored by its name. A new entity is built from a
 * LoggingEventsBunch. Later bunches are merged into it, which widens the time range, adds up the
 * counts and clears IsSent once the resend threshold has passed since the last send.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using log4net.Core;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public class LoggingEventEntity
    {
        public int Id { get; set; }
        public int MergedEventsCount { get; set; }

        public string EventLevel { get; set; }

        public DateTime FirstOccurenceTimeUtc { get; set; }

        public DateTime LastOccurenceTimeUtc { get; set; }

        public bool IsSent { get; set; }

        public DateTime? LastSentTimeUtc { get; set; }

        [MaxLength(800)] public string GroupingString { get; set; }

        [MaxLength(4000)] public string Message { get; set; }

        [NotMapped]
        public DateTime FirstOccurenceTime
        {
            // Reads convert the stored UTC value to local time. Writes use ConvertTimeToUtc, which
            // treats a value of Unspecified kind as local and leaves a Utc value unchanged.
            get => TimeZoneInfo.ConvertTimeFromUtc(FirstOccurenceTimeUtc, TimeZoneInfo.Local);
            set => FirstOccurenceTimeUtc = TimeZoneInfo.ConvertTimeToUtc(value);
        }

        [NotMapped]
        public DateTime LastOccurenceTime
        {
            get => TimeZoneInfo.ConvertTimeFromUtc(LastOccurenceTimeUtc, TimeZoneInfo.Local);
            set => LastOccurenceTimeUtc = TimeZoneInfo.ConvertTimeToUtc(value);
        }

        [NotMapped]
        public Level Level
        {
            get
            {
                // Converts the stored name back to a level through LoggingEventLevel. The setter
                // stores only value.Name.
                return LoggingEventLevel.GetLevelByName(EventLevel);
            }
            set => EventLevel = value.Name;
        }

        public LoggingEventEntity()
        {
        }

        public LoggingEventEntity(LoggingEventsBunch loggingEventsBunch)
        {
            // Grouping string and message are truncated to the FieldLength limits before storage.
            // The level goes through the Level setter so that only its name is kept.
            GroupingString = loggingEventsBunch.GroupingString.Truncate(FieldLength.LOGGING_EVENT_GROUPING_STRING);
            Level = loggingEventsBunch.LogLevel;
            Message = loggingEventsBunch.Message.Truncate(FieldLength.LOGGING_EVENT_MESSAGE);
            FirstOccurenceTime = loggingEventsBunch.FirstOccurenceTime;
            LastOccurenceTime = loggingEventsBunch.LastOccurenceTime;
            MergedEventsCount = loggingEventsBunch.MergedEventsCount;
        }

        public void MergeWith(LoggingEventsBunch loggingEventsBunch, TimeSpan resendTresholdInHours)
        {
            // A zero or negative threshold never clears IsSent. Otherwise the entry is marked
            // unsent when nothing has been sent yet, or when the bunch's last occurrence is later
            // than the last send by more than the threshold. Example: threshold 24h, last sent day
            // 1 at 10:00 UTC, bunch last seen day 2 at 11:00 UTC; 25h is more than 24h, so IsSent
            // becomes false.
            if (resendTresholdInHours.TotalHours > 0 && IsTimeSinceLastOccurenceHigherThanSetTreshold(loggingEventsBunch, resendTresholdInHours))
            {
                IsSent = false;
            }
        
            // The range only widens: an earlier first occurrence or a later last occurrence
            // replaces the stored one, and narrower values are ignored.
            if (loggingEventsBunch.FirstOccurenceTime < FirstOccurenceTime)
            {
                FirstOccurenceTime = loggingEventsBunch.FirstOccurenceTime;
            }
        
            if (loggingEventsBunch.LastOccurenceTime > LastOccurenceTime)
            {
                LastOccurenceTime = loggingEventsBunch.LastOccurenceTime;
            }

            // Counts add up. An entity holding 3 merged with a bunch of 2 holds 5.
            MergedEventsCount += loggingEventsBunch.MergedEventsCount;
        }

        private bool IsTimeSinceLastOccurenceHigherThanSetTreshold(LoggingEventsBunch loggingEventsBunch, TimeSpan resentTresholdInHours)
        {
            if (LastSentTimeUtc.HasValue)
            {
                // The bunch time is converted to UTC before LastSentTimeUtc is subtracted. The
                // difference must be strictly greater than the threshold, so a difference exactly
                // equal to it does not count.
                return loggingEventsBunch.LastOccurenceTime.ToUniversalTime() - LastSentTimeUtc.Value > resentTresholdInHours;
            }

            // With no recorded send time, the threshold counts as passed.
            return true;
        }
    }
}
