using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

/// <summary>
/// A synchronization failure that belongs to one Jira issue, so it can be stored against it.
/// </summary>
public class JiraIssueSynchronizationException : System.Exception
{
    public JToken JiraIssue { get; }
    public ZaldaLor.Synchronizer.Exceptions.SynchronizationException SynchronizationException { get; }

    public JiraIssueSynchronizationException(JToken jiraIssue, ZaldaLor.Synchronizer.Exceptions.SynchronizationException synchronizationException)
        : base(synchronizationException.Message, synchronizationException)
    {
        JiraIssue = jiraIssue;
        SynchronizationException = synchronizationException;
    }
}
