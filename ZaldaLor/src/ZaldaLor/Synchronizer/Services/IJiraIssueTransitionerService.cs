/*
 * Declares one bool-returning step that works on an issue JToken and a work item. It receives
 * mapping metadata, Jira field metadata keyed by string, the names of the mapped Jira fields,
 * update data of the nested JiraIssueTransitionerService.IssueUpdateData type, and the
 * SynchronizationContext.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IJiraIssueTransitionerService
    {
        bool TransitionAndUpdateIssueIfNeeded(FieldMappingWithMeta fieldMappingWithMeta,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> jiraMappedFields,
            JToken issue, IItem workItem, JiraIssueTransitionerService.IssueUpdateData issueUpdateData,
            SynchronizationContext context);
    }
}
