/*
 * Runs the profile's filter on one issue at a time by wrapping it in a single-item list and
 * returning true when the filter service keeps it. Field metadata is supplied once at construction
 * and reused for every issue. A SynchronizationException from filtering is rethrown with the issue
 * attached.
 */
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class IssueFilter
{
    private readonly ZaldaLor.Synchronizer.Services.IFilterService filterService;
    private readonly System.Collections.Generic.Dictionary<string, ZaldaLor.Synchronizer.Domain.Entity.JiraFieldMeta> jiraFieldsMeta;
    private readonly ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile;

    public IssueFilter(ZaldaLor.Synchronizer.Services.IFilterService filterService, System.Collections.Generic.Dictionary<string, ZaldaLor.Synchronizer.Domain.Entity.JiraFieldMeta> jiraFieldsMeta, ZaldaLor.Synchronizer.Domain.Entity.SyncProfile syncProfile)
    {
        this.filterService = filterService;
        this.jiraFieldsMeta = jiraFieldsMeta;
        this.syncProfile = syncProfile;
    }

    public bool NotInFilter(Newtonsoft.Json.Linq.JToken issue)
    {
        try
        {
            // Any() on the one-element result: true means the issue survived the filter, false
            // means it was filtered out.
            return filterService.FilterIssues(syncProfile, jiraFieldsMeta, new System.Collections.Generic.List<Newtonsoft.Json.Linq.JToken> { issue }).Any();
        }
        catch (ZaldaLor.Synchronizer.Exceptions.SynchronizationException innerException)
        {
            throw new JiraIssueSynchronizationException(issue, innerException);
        }
    }
}
