/*
 * Declares filtering according to a SyncProfile, both of Jira issues (JSON tokens, with field
 * metadata keyed by string) and of work items.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IFilterService
    {
        IEnumerable<JToken> FilterIssues(SyncProfile profile, IReadOnlyDictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<JToken> issues);
        IEnumerable<IItem> FilterWorkItems(SyncProfile profile, IEnumerable<IItem> workItems);
    }
}
