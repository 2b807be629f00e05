/*
 * Keeps logging events in the database, grouped by a grouping string, and tracks whether each
 * group has been sent. New bunches are merged into the row with the same grouping string, or added
 * as new rows. A later call marks matching rows as sent and stamps the time. Other calls read all
 * rows, read only the unsent ones, or delete rows by id. Every method opens and disposes its own
 * context, so entities it returns are detached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Repositories
{
    public class LoggingEventRepository
    {
        public IEnumerable<LoggingEventEntity> GetLoggingEventEntities()
        {
            using var context = DbContextProvider.GetContext();
            return context.LoggingEvents.ToList();
        }

        public List<LoggingEventsBunch> GetNotYetSentLoggingEvents()
        {
            using var context = DbContextProvider.GetContext();
            // The first ToList runs the IsSent filter in SQL. The LoggingEventsBunch constructor
            // then runs in memory, because LINQ to Entities cannot translate a constructor that
            // takes arguments.
            return context.LoggingEvents
                .Where(loggingEvent => !loggingEvent.IsSent)
                .ToList()
                .Select(loggingEvent => new LoggingEventsBunch(loggingEvent))
                .ToList();
        }

        /// <summary>
        /// A single SaveChanges at the end commits every merge and insert together.
        /// resendTresholdInHours is passed unchanged to MergeWith.
        /// </summary>
        public void MergeAndSaveEvents(IEnumerable<LoggingEventsBunch> events, TimeSpan resendTresholdInHours)
        {
            using (var context = DbContextProvider.GetContext())
            {
                var db = context.LoggingEvents;
                foreach (var newEvent in events)
                {
                    // This query goes to the database, so rows added earlier in this loop are not
                    // found. If two incoming bunches share a grouping string, both are inserted as
                    // separate rows.
                    var existingLogEvent = db.FirstOrDefault(logEvent => logEvent.GroupingString.Equals(newEvent.GroupingString));
                    if (existingLogEvent != null)
                    {
                        // The tracked entity is changed in place, and the change is written by the
                        // SaveChanges below.
                        existingLogEvent.MergeWith(newEvent, resendTresholdInHours);
                    }
                    else
                    {
                        context.LoggingEvents.Add(new LoggingEventEntity(newEvent));
                    }
                }
                context.SaveChanges();
            }
        }

        public void MarkLoggingEventsAsSent(IEnumerable<LoggingEventsBunch> events)
        {
            using (var context = DbContextProvider.GetContext())
            {
                var db = context.LoggingEvents;
                foreach (var loggingEvent in events)
                {
                    // An event whose grouping string has no row is skipped silently.
                    var dbEvent = db.FirstOrDefault(logEvent => logEvent.GroupingString.Equals(loggingEvent.GroupingString));
                    if (dbEvent != null)
                    {
                        dbEvent.IsSent = true;
                        // DateTime.UtcNow is read for each event, so rows in one call can get
                        // slightly different timestamps.
                        dbEvent.LastSentTimeUtc = DateTime.UtcNow;
                    }
                }
                context.SaveChanges();
            }
        }

        public void DeleteLoggingEvent(int loggingEventId)
        {
            using (var context = DbContextProvider.GetContext())
            {
                // An id with no row leaves the database untouched and does not throw.
                var loggingEvent = context.LoggingEvents.FirstOrDefault(logEvent => logEvent.Id == loggingEventId);

                if (loggingEvent != null)
                {
                    context.LoggingEvents.Remove(loggingEvent);
                    context.SaveChanges();
                }
            }
        }

        public void DeleteLoggingEvents(IEnumerable<int> loggingEventsIds)
        {
            using (var context = DbContextProvider.GetContext())
            {
                // Contains becomes an SQL IN over the given ids. An empty list matches nothing, so
                // SaveChanges has nothing to write.
                var entitiesToDelete = context.LoggingEvents.Where(entity => loggingEventsIds.Contains(entity.Id));

                context.LoggingEvents.RemoveRange(entitiesToDelete);
                context.SaveChanges();
            }
        }
    }
}
