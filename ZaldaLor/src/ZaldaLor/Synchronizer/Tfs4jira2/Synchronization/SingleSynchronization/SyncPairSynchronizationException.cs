namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

/// <summary>
/// A synchronization failure of an issue and work item pair, so it can be stored against both.
/// </summary>
public class SyncPairSynchronizationException : System.Exception
{
    public IssueWorkItemPair IssueWorkItemPair { get; }
    public ZaldaLor.Synchronizer.Exceptions.SynchronizationException SynchronizationException { get; }

    public SyncPairSynchronizationException(IssueWorkItemPair issueWorkItemPair, ZaldaLor.Synchronizer.Exceptions.SynchronizationException synchronizationException)
        : base(synchronizationException.Message, synchronizationException)
    {
        IssueWorkItemPair = issueWorkItemPair;
        SynchronizationException = synchronizationException;
    }
}
