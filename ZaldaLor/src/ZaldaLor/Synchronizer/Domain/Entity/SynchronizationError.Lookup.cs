/*
 * Adds the issue key and work item id columns to SynchronizationError, with a composite index on
 * both, and a query that fetches the first error row for a pair within a profile.
 */
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public static class SynchronizationErrorsQueries
    {
        /// <summary>
        /// Returns null when no row matches; syncProfile must be non-null.
        /// </summary>
        public static SynchronizationError LastSynchronizationError(this System.Data.Entity.DbSet<SynchronizationError> synchronizationErrors, SyncProfile syncProfile, string issueKey, string workItemId)
        {
            return synchronizationErrors.Where(sync => sync.SyncProfile.Guid == syncProfile.Guid).Where(sync => sync.JiraIssueKey == issueKey).Where(sync => sync.TfsWorkItemId == workItemId).FirstOrDefault();
        }
    }

    public partial class SynchronizationError
    {
        [MaxLength(256)]
        [Index("IX_Issue_WorkItem_Error", 1)]
        public string JiraIssueKey { get; set; }

        [MaxLength(500)]
        [Index("IX_Issue_WorkItem_Error", 2)]
        public string TfsWorkItemId { get; set; }
    }
}
