/*
 * Records a synchronization of one Jira issue and TFS work item pair within a sync profile: when
 * it ran, the Jira update time it saw and the TFS revision it saw. Dates are persisted as
 * fixed-length UTC strings and exposed through unmapped DateTime properties that convert to and
 * from local time. The query extension finds the stored row for a pair, and Merge refreshes an
 * existing row from another one.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public static class SynchronizationsQueries
    {
        /// <summary>
        /// Filters by profile Guid, issue key and work item id, with no ordering, and returns the
        /// first match or null; syncProfile must be non-null.
        /// </summary>
        public static Synchronization LastSynchronization(this System.Data.Entity.DbSet<Synchronization> synchronizations, SyncProfile syncProfile, string issueKey, string workItemId)
        {
            return synchronizations.Where(sync => sync.SyncProfile.Guid == syncProfile.Guid).Where(sync => sync.IssueKey == issueKey).Where(sync => sync.WorkItemId == workItemId).FirstOrDefault();
        }
    }

    public class Synchronization
    {
        public int Id { get; set; }

        /// <summary>
        /// The issue key and work item id form the composite index IX_Issue_WorkItem_Sync in that
        /// column order, matching the lookup's filters.
        /// </summary>
        [MaxLength(256)]
        [Index("IX_Issue_WorkItem_Sync", 1)]
        public string IssueKey { get; set; }

        [MaxLength(500)]
        [Index("IX_Issue_WorkItem_Sync", 2)]
        public string WorkItemId { get; set; }

        /// <summary>
        /// Persisted form of SynchronizationDate, capped at 27 characters.
        /// </summary>
        [StringLength(27)]
        public string SynchronizationDateUtcString { get; set; }

        [StringLength(27)]
        public string JiraIssueUpdateDateUtcString { get; set; }

        public int TfsWorkItemRevision { get; set; }

        public SyncProfile SyncProfile { get; set; }

        [NotMapped]
        public DateTime SynchronizationDate
        {
            // The setter converts to UTC before formatting, so a value of unspecified kind is
            // treated as local; the getter parses the string and returns local time.
            get => DateTimeUtils
                .FromFullPrecisionString(SynchronizationDateUtcString).ToLocalTime();
            set => SynchronizationDateUtcString = value.ToUniversalTime().ToFullPrecisionString();
        }

        [NotMapped]
        public DateTime JiraIssueUpdateDate
        {
            get => DateTimeUtils
                .FromFullPrecisionString(JiraIssueUpdateDateUtcString).ToLocalTime();
            set => JiraIssueUpdateDateUtcString = value.ToUniversalTime().ToFullPrecisionString();
        }

        public Synchronization()
        {
        }

        /// <summary>
        /// SyncProfile is left null here.
        /// </summary>
        public Synchronization(string jiraIssueKey,
                               string tfsWorkItemId,
                               DateTime timestamp,
                               DateTime jiraIssueUpdateDate,
                               int tfsWorkItemRevision)
        {
            IssueKey = jiraIssueKey;
            WorkItemId = tfsWorkItemId;
            SynchronizationDate = timestamp;
            JiraIssueUpdateDate = jiraIssueUpdateDate;
            TfsWorkItemRevision = tfsWorkItemRevision;
        }

        /// <summary>
        /// Copies only the timing and revision data, keeping this row's Id, keys and profile.
        /// </summary>
        public void Merge(Synchronization that)
        {
            SynchronizationDate = that.SynchronizationDate;
            JiraIssueUpdateDate = that.JiraIssueUpdateDate;
            TfsWorkItemRevision = that.TfsWorkItemRevision;
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("Synchronization [")
                .Append("SynchronizationId=").Append(Id).Append("; ")
                .Append("IssueKey=").Append(IssueKey).Append("; ")
                .Append("WorkItemId=").Append(WorkItemId).Append("; ")
                .Append("SynchronizationDate=").Append(SynchronizationDate.ToFullPrecisionString()).Append("; ")
                .Append("JiraIssueUpdateDate=").Append(JiraIssueUpdateDate.ToFullPrecisionString()).Append("; ")
                .Append("TfsWorkItemRevision=").Append(TfsWorkItemRevision).Append("]");
            return stringBuilder.ToString();
        }
    }
}
