/*
 * For a Jira subtask, fetches the parent the subtask service returns and asks the TFS service
 * which work item type that parent maps to. When the answer is the "-skip-" marker, the subtask is
 * logged and rejected. Issues that are not subtasks pass untouched, so only subtasks cost the
 * extra lookups.
 */
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class EnabledSubtasks
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(EnabledSubtasks));
    private readonly ZaldaLor.Synchronizer.Services.ISubtaskSynchronizationService subtasksSynchronizer;
    private readonly ZaldaLor.Synchronizer.Services.ITfsService tfsService;

    public EnabledSubtasks(ZaldaLor.Synchronizer.Services.ISubtaskSynchronizationService subtasksSynchronizer, ZaldaLor.Synchronizer.Services.ITfsService tfsService)
    {
        this.subtasksSynchronizer = subtasksSynchronizer;
        this.tfsService = tfsService;
    }

    public bool ParentInSyncedProjectForSubtasks(Newtonsoft.Json.Linq.JToken issue, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
    {
        if (issue["fields"]["issuetype"]["subtask"].Value<bool>())
        {
            Newtonsoft.Json.Linq.JToken parentIfMappedAsSubtask = subtasksSynchronizer.GetParentIfMappedAsSubtask(issue, context.SyncProfile);
            // Equality is tested against the exact string "-skip-"; any other mapped type name
            // lets the subtask through.
            if (tfsService.GetIssueMappedType(context, parentIfMappedAsSubtask, cancellationToken).Equals("-skip-"))
            {
                string text = $"Issue {issue["key"]} was skipped because its parent {parentIfMappedAsSubtask["key"]} is of type {parentIfMappedAsSubtask["fields"]["issuetype"]["name"]} and is not mapped.";
                Log.Info(text);
                return false;
            }
        }
        return true;
    }
}
