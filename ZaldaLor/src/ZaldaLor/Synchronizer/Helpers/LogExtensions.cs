/*
 * log4net ILog extensions that write debug lines describing the last synchronization record and
 * the last synchronization error, or a not-found line when the record is null.
 */
using Newtonsoft.Json.Linq;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Helpers
{
    public static class LogExtensions
    {
        public static void DebugJiraIssueData(this ILog log, JToken issue)
        {
        }

        public static void DebugLastSynchronization(this ILog log, Synchronization synchronization)
	    {
            if (synchronization != null)
            {
                // Dates are written in the seven-fraction-digit format, so sub-second differences
                // between timestamps show up in the log.
                log.Debug("lastSynchronization.SynchronizationDate = " + synchronization.SynchronizationDate.ToFullPrecisionString());
                log.Debug("lastSynchronization.JiraIssueUpdateDate = " + synchronization.JiraIssueUpdateDate.ToFullPrecisionString());
                log.Debug("lastSynchronization.TfsWorkItemRevision = " + synchronization.TfsWorkItemRevision);
            }
            else
            {
                log.Debug("Last synchronization record not found");
            }
        }

        public static void DebugLastSynchronizationError(this ILog log, SynchronizationError synchronizationError)
        {
            if (synchronizationError != null)
            {
                // A JiraIssueUpdateDate equal to default(DateTime) is logged as "null", treating
                // the default value as unset.
                log.Debug("lastsynchronizationError.JiraIssueUpdateDate = " + (synchronizationError.JiraIssueUpdateDate.Equals(default(System.DateTime)) ? "null" : synchronizationError.JiraIssueUpdateDate.ToFullPrecisionString()));
                log.Debug("lastsynchronizationError.TfsWorkItemRevision = " + synchronizationError.TfsWorkItemRevision);
                log.Debug("lastsynchronizationError.Direction = " + synchronizationError.Direction);
            }
            else
            {
                log.Debug("Last synchronization error record not found");
            }
        }
    }
}
