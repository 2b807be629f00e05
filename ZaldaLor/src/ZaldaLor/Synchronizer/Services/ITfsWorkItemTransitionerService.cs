/*
 * Declares one step that receives field mapping metadata, the SynchronizationContext, Jira field
 * metadata keyed by string, a work item, its Jira issue as a JToken and a CancellationToken. It
 * returns void, unlike the bool returned by its IJiraIssueTransitionerService counterpart.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;
using System.Collections.Generic;
using System.Threading;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ITfsWorkItemTransitionerService
    {
        void TransitionWorkItemIfNeeded(
            FieldMappingWithMeta fieldMappingWithMeta,
            SynchronizationContext context,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IItem workItem,
            JToken issue,
            CancellationToken cancellationToken);
    }
}
