/*
 * Declares TFS operations. These include creating, updating, unlinking, validating and saving work
 * items from Jira issue JTokens within a SynchronizationContext. It also declares changeset and
 * server queries on a TfsRepository and a connection test.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.scan;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources;
using System;
using System.Collections.Generic;
using System.Threading;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ITfsService
    {
        /// <summary>
        /// createdSubPairs is passed by ref, so the caller's variable must be assigned first and
        /// the method may replace it.
        /// </summary>
        IItem CreateTfsWorkItemFromIssue(JToken issue, SynchronizationContext context, ref List<Tuple<string, int>> createdSubPairs, CancellationToken cancellationToken);
        System.Threading.Tasks.Task UpdateWorkItemAsync(JToken issue, SynchronizationContext context, List<Tuple<string, int>> createdSubPairs, CancellationToken cancellationToken);
        /// <summary>
        /// Identifies the work item by an int, whereas the Jira-side services use string ids.
        /// </summary>
        void UnlinkWorkItem(int workItemId, SynchronizationContext context, CancellationToken cancellationToken);
        /// <summary>
        /// Returns a nullable pair, so callers must handle the case where there is no value.
        /// </summary>
        KeyValuePair<string, string>? GetCustomField(SynchronizationProfile synchronizationProfile, string tfsJiraCustomFieldName, CancellationToken cancellationToken);
        string GetIssueMappedType(SynchronizationContext context, JToken issue, CancellationToken cancellationToken);
        IItem GetWorkItemUpdateData(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, SynchronizationContext context, CancellationToken cancellationToken);
        bool ValidateAndSaveWorkItem(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
        int GetLatestChangesetId(TfsRepository repo, string collectionKey);
        string GetTfsBuildServerVersion(TfsRepository repo, string collectionKey);
        /// <summary>
        /// Requests the changesets between two int versions for a repository and collection key.
        /// </summary>
        IEnumerable<ChangesetWrapper> GetChangesetsWithinVersionsRange(TfsRepository repo, string collectionKey, int versionFrom, int versionTo);
        void TestTfsConnection(bool hostedTfs, string url, string user, string domain, string password);
    }
}
