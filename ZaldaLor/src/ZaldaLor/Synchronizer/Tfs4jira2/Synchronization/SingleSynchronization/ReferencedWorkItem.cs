/*
 * Keep predicate for the TFS side: it drops a pair whose work item's project id differs from the
 * profile's TFS project. A pair with no work item yet passes, which lets issues that need a new
 * work item through. A rejection is logged and written to the synchronization log as a success
 * entry for the pair.
 */
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class ReferencedWorkItem
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ReferencedWorkItem));
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationLog synchronizationLog;
    private readonly ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile;

    public ReferencedWorkItem(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationLog synchronizationLog, ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile)
    {
        this.synchronizationLog = synchronizationLog;
        this.syncProfile = syncProfile;
    }

    public bool WorkItemInSyncedProject(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair pair)
    {
        // string.Equals here is ordinal, and the profile value is compared with the project's Id
        // property.
        if (pair.TfsWorkItem != null && !string.Equals(pair.TfsWorkItem.Project.Id, syncProfile.TfsProject))
        {
            Log.Debug("TFS work item " + pair.TfsWorkItem.Id.ToString() + " is not in project defined in Synchronization Profile.");
            Log.WarnFormat("Skipping synchronization of TFS work item #{0} and Jira issue {1} because one of them is not in project defined in Synchronization Profile.", pair.TfsWorkItem.Id, pair.Issue["key"].Value<string>());
            synchronizationLog.SaveSynchronizationSuccess(syncProfile, pair.Issue, pair.TfsWorkItem);
            return false;
        }
        return true;
    }
}
