/*
 * Keep predicate that drops a pair whose Jira issue belongs to a project other than the profile's
 * Jira project; a pair without an issue passes. A rejected pair is logged at debug and warning
 * level. It is also recorded through SaveSynchronizationSuccess, so it appears as a success entry
 * although nothing was synchronized.
 */
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class ReferencedIssue
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ReferencedIssue));
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationLog synchronizationLog;
    private readonly ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile;

    public ReferencedIssue(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationLog synchronizationLog, ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile)
    {
        this.synchronizationLog = synchronizationLog;
        this.syncProfile = syncProfile;
    }

    public bool IssueInSyncedProject(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair pair)
    {
        // The string comparison is ordinal and case-sensitive, so "abc" and "ABC" count as
        // different project keys.
        if (pair.Issue != null && pair.Issue["fields"]["project"]["key"].Value<string>() != syncProfile.JiraProject)
        {
            Log.Debug("Jira issue " + pair.Issue["key"].Value<string>() + " is not in project defined in Synchronization Profile.");
            Log.WarnFormat("Skipping synchronization of TFS work item #{0} and Jira issue {1} because one of them is not in project defined in Synchronization Profile.", pair.TfsWorkItem.Id, pair.Issue["key"].Value<string>());
            synchronizationLog.SaveSynchronizationSuccess(syncProfile, pair.Issue, pair.TfsWorkItem);
            return false;
        }
        return true;
    }
}
