/*
 * Declares the Jira side of synchronization. This covers creating, reading, updating, unlinking
 * and deleting issues for a SyncProfile; cached field metadata; license and create-meta lookups;
 * and fetching issues to synchronize since a date. Issues travel as JToken and work items as
 * IItem. The aliases make SynchronizationContext and Jira point at the project's types.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using System.Threading;
using Jira = ZaldaLor.Synchronizer.Tfs4jira2.Models.Jira;
using System.Threading.Tasks;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface IJiraService
    {
        /// <summary>
        /// Returns a string and fills an out list of string and int pairs, which every
        /// implementation must assign before returning, as C# requires. The noSubtaskSync flag is
        /// passed in alongside the work item.
        /// </summary>
        string CreateJiraIssueFromTfs(IItem workItem, bool noSubtaskSync,
            out List<Tuple<string, int>> createdSubPairs, SynchronizationContext context, CancellationToken cancellationToken);

        JToken GetIssue(string issueKey, SyncProfile syncProfile);
        JToken GetIssueForProfile(string issueKey, SyncProfile profile);
        void UpdateIssue(IItem workItem, SynchronizationContext context);
        void UpdateIssueCustomField(string issueKey, string workItemId, SyncProfile profile);
        void UnlinkIssue(string issueKey, SyncProfile syncProfile);
        void DeleteIssue(string issueKey, SyncProfile syncProfile);
        void TestConnection(string url, string user, string password, bool isJiraCloud);
        void ClearCacheIfUsedOnlyBy(SyncProfile syncProfile);
        void ForceCacheClear(SyncProfile syncProfile);
        /// <summary>
        /// ensureFieldForMappingIncluded defaults to null, so callers may omit it.
        /// </summary>
        Dictionary<string, JiraFieldMeta> GetCachedFieldsMetadata(SyncProfile syncProfile,
            FieldMapping ensureFieldForMappingIncluded = null);

        JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping);
        JToken GetServerInfo(SyncProfile profile);
        Task<IEnumerable<JToken>> GetAllIssuesToSyncAsync(DateTime newerThan, SynchronizationContext context, CancellationToken cancellationToken);
        /// <summary>
        /// This overload adds an upper date bound to the lower bound used by the overload above.
        /// </summary>
        Task<IEnumerable<JToken>> GetAllIssuesToSyncAsync(DateTime newerThan, DateTime olderThan, SynchronizationContext context, CancellationToken cancellationToken);
        string GetTfsWorkItemIdFromIssue(JToken issue, SyncProfile syncProfile);
        License CheckLicenseForBtfJira(string jiraUrl, string jiraUser, string jiraPassword);
        License CheckLicenseForOnDemandJira(string jiraUrl);
        /// <summary>
        /// There are two overloads. This one reads connection data from a SyncProfile; the next
        /// takes the URL, project, user, password and an onDemand flag directly.
        /// </summary>
        Tfs4jira2.Models.Jira.JiraCreateMeta GetCreateMeta(SyncProfile syncProfile);
        Tfs4jira2.Models.Jira.JiraCreateMeta GetCreateMeta(string url, string project, string user, string password, bool onDemand);
        Task<TestQueryResult> TestJqlAsync(SyncProfile profile, string jqlQuery);
    }
}
