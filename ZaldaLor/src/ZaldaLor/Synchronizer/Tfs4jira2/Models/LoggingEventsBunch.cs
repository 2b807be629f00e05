/*
 * Groups similar log4net events into one record with a time range and a count. Events are similar
 * when their grouping strings are equal. The grouping string is the rendered message and the
 * exception message joined by ":" and passed through RemoveDigits. MergeWith widens this record's
 * first and last times to cover the other record and adds its count, mutating and returning this
 * instance. A bunch can also be rebuilt from a stored entity.
 */
using log4net.Core;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using System;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Models
{
    public class LoggingEventsBunch
    {
        public string GroupingString { get; }
        public Level LogLevel { get; }
        public string Message { get; }
        public DateTime FirstOccurenceTime { get; private set; }
        public DateTime LastOccurenceTime { get; private set; }
        public int MergedEventsCount { get; private set; }

        /// <summary>
        /// A new bunch covers exactly one event, so its first and last times are equal and its
        /// count is 1.
        /// </summary>
        public LoggingEventsBunch(LoggingEvent loggingEvent, string message)
        {
            GroupingString = GetGroupingStringFromLoggingEvent(loggingEvent);
            LogLevel = loggingEvent.Level;
            Message = message;
            FirstOccurenceTime = loggingEvent.TimeStamp;
            LastOccurenceTime = loggingEvent.TimeStamp;
            MergedEventsCount = 1;
        }

        public LoggingEventsBunch(LoggingEventEntity loggingEvent)
        {
            GroupingString = loggingEvent.GroupingString;
            Message = loggingEvent.Message;
            FirstOccurenceTime = loggingEvent.FirstOccurenceTime;
            LastOccurenceTime = loggingEvent.LastOccurenceTime;
            MergedEventsCount = loggingEvent.MergedEventsCount;
            LogLevel = loggingEvent.Level;
        }

        public bool IsSimilarTo(LoggingEventsBunch otherLoggingEventsBunch)
        {
            return GroupingString.Equals(otherLoggingEventsBunch.GroupingString);
        }

        /// <summary>
        /// Example: 10:00–10:05 with count 3, merged with 09:58–10:02 with count 2, gives
        /// 09:58–10:05 with count 5. The other bunch's message and level are ignored.
        /// </summary>
        public LoggingEventsBunch MergeWith(LoggingEventsBunch otherLoggingEventsBunch)
        {
            if (otherLoggingEventsBunch.FirstOccurenceTime < FirstOccurenceTime)
            {
                FirstOccurenceTime = otherLoggingEventsBunch.FirstOccurenceTime;
            }

            if (otherLoggingEventsBunch.LastOccurenceTime > LastOccurenceTime)
            {
                LastOccurenceTime = otherLoggingEventsBunch.LastOccurenceTime;
            }

            MergedEventsCount += otherLoggingEventsBunch.MergedEventsCount;

            return this;
        }

        private string GetGroupingStringFromLoggingEvent(LoggingEvent loggingEvent)
        {
            // When there is no exception, the null message concatenates as empty, so the string
            // ends with ":".
            return (loggingEvent.RenderedMessage + ":" + loggingEvent.ExceptionObject?.Message).RemoveDigits(800);
        }
    }
}
