/*
 * Rejects Jira subtasks when the profile's subtask direction flags lack JiraToTfs, logging the
 * skipped key; every issue that is not a subtask passes. Serves as a keep predicate in the
 * Jira-to-TFS pipeline.
 */
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class DisabledSubtasks
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DisabledSubtasks));
    private readonly ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile;

    public DisabledSubtasks(ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile)
    {
        this.syncProfile = syncProfile;
    }

    public bool NotASubtaskForDisabledSubtaskSync(Newtonsoft.Json.Linq.JToken issue)
    {
        // This is a flags test: with the JiraToTfs bit clear, the masked value is zero, so a
        // subtask is dropped.
        if (issue["fields"]["issuetype"]["subtask"].Value<bool>() && (syncProfile.SubtaskSyncDirection & Domain.Entity.SubtaskSyncDirection.JiraToTfs) == 0)
        {
            Log.Info($"Issue {issue["key"]} was skipped because this issue is a subtask and subtask synchronization from Jira to TFS is not enabled.");
            return false;
        }
        return true;
    }
}
