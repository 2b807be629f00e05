namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

/// <summary>
/// A synchronization failure that belongs to one work item, so it can be stored against it.
/// </summary>
public class WorkItemSynchronizationException : System.Exception
{
    public ZaldaLor.Synchronizer.Connectors.Generic.Models.IItem WorkItem { get; }
    public ZaldaLor.Synchronizer.Exceptions.SynchronizationException SynchronizationException { get; }

    public WorkItemSynchronizationException(ZaldaLor.Synchronizer.Connectors.Generic.Models.IItem workItem, ZaldaLor.Synchronizer.Exceptions.SynchronizationException synchronizationException)
        : base(synchronizationException.Message, synchronizationException)
    {
        WorkItem = workItem;
        SynchronizationException = synchronizationException;
    }
}
