/*
 * Decides issue by issue, through ShouldKeep, whether a Jira issue goes on to synchronization,
 * using the TFS type its issue type maps to.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

/// <summary>
/// Pipeline predicate: drops issues whose type maps to "-skip-" in TFS. A MappingException keeps
/// the issue, so mapping errors are left for the synchronization itself.
/// </summary>
public class SkipIssues
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SkipIssues));
    private readonly ZaldaLor.Synchronizer.Services.IJiraService jiraService;
    private readonly ZaldaLor.Synchronizer.Mapping.FieldMapperToTfs fieldMapperToTfs;

    public SkipIssues(ZaldaLor.Synchronizer.Services.IJiraService jiraService, ZaldaLor.Synchronizer.Mapping.FieldMapperToTfs fieldMapperToTfs)
    {
        this.jiraService = jiraService;
        this.fieldMapperToTfs = fieldMapperToTfs;
    }

    public IEnumerable<JToken> RemoveIssuesToSkip(IEnumerable<JToken> issues, SynchronizationContext context, CancellationToken cancellationToken)
    {
        // The Where is lazy, so each issue is mapped only when the caller enumerates the result,
        // and the check runs again on every enumeration.
        return issues.Where(issue => ShouldKeep(issue, context, cancellationToken));
    }

    public bool ShouldKeep(JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
    {
        try
        {
            // The field metadata comes from a per-profile cache, so the check does not fetch it
            // once per issue.
            var jiraFieldsMeta = jiraService.GetCachedFieldsMetadata(context.SyncProfile);
            var tfsType = fieldMapperToTfs.GetTfsIssueType(context, jiraFieldsMeta, issue, cancellationToken);
            // This is a substring test, so any mapped type containing "-skip-" drops the issue. A
            // null type keeps it.
            if (tfsType != null && tfsType.Contains("-skip-"))
            {
                // The message reads key and fields.issuetype.name from the issue JSON. Only a
                // MappingException is swallowed below; any other exception leaves this method.
                Log.Info($"Issue {issue["key"]} was skipped because issue type {issue["fields"]["issuetype"]["name"]} is not mapped.");
                return false;
            }
        }
        catch (ZaldaLor.Synchronizer.Tfs4jira2.Exceptions.MappingException)
        {
        }
        // Reached for a mapped type without "-skip-", for a null type, and after a
        // MappingException.
        return true;
    }
}
