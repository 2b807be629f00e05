/*
 * Cross-checks a pair's link from the work item side: the Jira key stored on the work item must
 * match the pair's issue key. Pairs with no work item id, or whose work item carries no key, pass.
 * A mismatch throws a SyncPairSynchronizationException instead of returning false.
 */
using LanguageExt.UnsafeValueAccess;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class IssueWorkItemRelation
{
    private readonly ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile;
    public ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster TfsSynchronizedIssueCaster = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster();

    public IssueWorkItemRelation(ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile)
    {
        this.syncProfile = syncProfile;
    }

    public bool IssueWorkItemLinkIsCorrect(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair pair)
    {
        if (string.IsNullOrEmpty(pair.WorkItemId))
        {
            return true;
        }
        LanguageExt.Option<string> issueKeyFromWorkItem = TfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(pair.TfsWorkItem, syncProfile);
        if (issueKeyFromWorkItem.IsNone)
        {
            return true;
        }
        // Example: issue A-1 holds work item 42 in its custom field, but work item 42 names A-7.
        // The keys differ, so the pair is rejected with an error naming both keys.
        if (!pair.IssueKey.Equals(issueKeyFromWorkItem.ValueUnsafe()))
        {
            throw new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.SyncPairSynchronizationException(pair, new ZaldaLor.Synchronizer.Exceptions.SynchronizationException("Issue " + pair.IssueKey + " points to " + pair.WorkItemId + ", but the workitem points to " + issueKeyFromWorkItem.ValueUnsafe() + "!!! Foul play suspected. Was the issue cloned?", ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.JiraToTfs));
        }
        return true;
    }
}
