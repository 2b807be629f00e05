/*
 * Base class for reading work items of one TFS project. It builds WIQL queries from the sync
 * profile and leaves running them to subclasses, through the abstract GetItemsByQuery and
 * GetWorkItemIdsByQueryAsync. The incremental sync passes a start time derived from the last
 * successful scan. The initial sync passes the profile's start and finish times and queries either
 * once or once per type group. If a query fails with a TeamFoundationServerException or
 * VssServiceException and the profile has no SynchronizationQueryFilter, a warning is logged and
 * the query is retried without filters. Otherwise the exception is rethrown.
 */
using log4net;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources
{
    public abstract class TfsItemsSource : IItemsSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsItemsSource));
        /// <summary>
        /// Overlap taken off the last successful scan time, so the next incremental query reaches
        /// 30 seconds further back.
        /// </summary>
        private static readonly TimeSpan ThirtySeconds = TimeSpan.FromSeconds(30);

        protected readonly SyncProfile syncProfile;
        protected readonly string ProjectName;
        /// <summary>
        /// Page size used only by GetWorkItemsToSync. GetWorkItemsForIds passes no page size.
        /// </summary>
        private const int PAGE_SIZE_LIMIT_FOR_SYNC_ITEMS = 50;

        protected TfsItemsSource(SynchronizationProfile synchronizationProfile, string projectName)
        {
            syncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
            ProjectName = projectName;
        }

        public abstract Task<IItem> GetItem(int itemId, CancellationToken cancellationToken);

        public IEnumerable<IItem> GetWorkItemsToSync(CancellationToken cancellationToken)
        {
            // DateTime.MinValue is kept as it is, because subtracting 30 seconds from it would
            // throw ArgumentOutOfRangeException. Otherwise, a last scan at 10:00:30 gives
            // 10:00:00.
            var since = syncProfile.LastSuccessfulScan == DateTime.MinValue ? syncProfile.LastSuccessfulScan : syncProfile.LastSuccessfulScan.Subtract(ThirtySeconds);
            DateTime nowInUtc;

            // Despite its name, nowInUtc holds the scan start time converted to UTC, not the
            // current time.
            nowInUtc = since.ToUniversalTime();

            var wiql = new WiqlQuery(syncProfile, ProjectName, nowInUtc);
            IEnumerable<IItem> workItems;
            try
            {
                // The WiqlQuery is turned into text by its explicit string conversion. The async
                // query is then waited on synchronously.
                workItems = GetItemsByQuery((string)wiql, cancellationToken, PAGE_SIZE_LIMIT_FOR_SYNC_ITEMS).SynchronouslyGetResult();
            }
            catch (Exception e) when (e is Microsoft.TeamFoundation.TeamFoundationServerException || e is VssServiceException)
            {
                // The unfiltered fallback runs only when SynchronizationQueryFilter is null. With
                // a filter set, the service exception propagates to the caller.
                if (syncProfile.SynchronizationQueryFilter != null)
                    throw;

                Log.Warn("Failed to translate your filters to proper WIQL. All work items will be fetched and will be filtered in Synchronizer. Please re-write your filters to get better performance. The reason for failure: " + e.Message);

                // The retry uses the same query without its filters, with the same 50-item page
                // size.
                workItems = GetItemsByQuery(wiql.ToStringWithoutFilters(), cancellationToken, PAGE_SIZE_LIMIT_FOR_SYNC_ITEMS).SynchronouslyGetResult();
            }

            // Count() enumerates the result once more just for this log line.
            Log.Debug("Found " + workItems.Count() + " item(s) to sync");
            
            return workItems;
        }

        /// <summary>
        /// A null or empty typeGroups gives a single query over all types. Otherwise each group is
        /// queried separately and the ids are concatenated in group order.
        /// </summary>
        public async Task<IEnumerable<int>> GetAllWorkItemIdsForInitialSyncTimespanAsync(IList<IList<string>> typeGroups, CancellationToken cancellationToken)
        {
            var initialSyncStartTime = syncProfile.InitialSyncTfsToJiraStartTime;
            var initialSyncEndTime = syncProfile.InitialSyncTfsToJiraFinishTime;

            var wiqlQuery = new WiqlQuery(syncProfile, ProjectName, initialSyncStartTime, initialSyncEndTime);

            if (typeGroups == null || typeGroups.Count == 0)
                return await GetIdsForAllTypes(cancellationToken, wiqlQuery);
            else
                return await GetIdsForEachGroup(typeGroups, cancellationToken, wiqlQuery);
        }

        private async Task<IEnumerable<int>> GetIdsForAllTypes(CancellationToken cancellationToken, WiqlQuery wiqlQuery)
        {
            var idsForInitialSync = new List<int>();

            try
            {
                // ConfigureAwait(false) lets the continuation run without returning to the
                // caller's synchronization context.
                idsForInitialSync.AddRange(await GetWorkItemIdsByQueryAsync(wiqlQuery.ToString(), cancellationToken).ConfigureAwait(false));
            }
            catch (Exception e) when (e is Microsoft.TeamFoundation.TeamFoundationServerException || e is VssServiceException)
            {
                if (syncProfile.SynchronizationQueryFilter != null)
                    throw;

                Log.Warn("Failed to translate your filters to proper WIQL. All work items will be fetched and will be filtered in Synchronizer. Please re-write your filters to get better performance. The reason for failure: " + e.Message);

                idsForInitialSync.AddRange(await GetWorkItemIdsByQueryAsync(wiqlQuery.ToStringWithoutFilters(), cancellationToken).ConfigureAwait(false));
            }

            return idsForInitialSync;
        }

        /// <summary>
        /// Ids are added group by group without removing duplicates. A work item whose type is in
        /// two groups appears twice.
        /// </summary>
        private async Task<IEnumerable<int>> GetIdsForEachGroup(IEnumerable<IList<string>> typeGroups, CancellationToken cancellationToken, WiqlQuery wiqlQuery)
        {
            var idsForInitialSync = new List<int>();

            foreach (var typeGroup in typeGroups)
            {
                try
                {
                    // Empty groups are skipped with no query. If every group is empty, the result
                    // is empty rather than all types.
                    if (typeGroup.Count > 0)
                        idsForInitialSync.AddRange(await GetWorkItemIdsByQueryAsync(wiqlQuery.ToString(typeGroup), cancellationToken).ConfigureAwait(false));
                }
                catch (Exception e) when (e is Microsoft.TeamFoundation.TeamFoundationServerException || e is VssServiceException)
                {
                    if (syncProfile.SynchronizationQueryFilter != null)
                        throw;

                    Log.Warn("Failed to translate your filters to proper WIQL. All work items will be fetched and will be filtered in Synchronizer. Please re-write your filters to get better performance. The reason for failure: " + e.Message);

                    // The fallback drops the filters but keeps this group's type restriction.
                    var withoutFilters = wiqlQuery.ToStringWithoutFilters(typeGroup);
                    idsForInitialSync.AddRange(await GetWorkItemIdsByQueryAsync(withoutFilters, cancellationToken).ConfigureAwait(false));
                }
            }

            return idsForInitialSync;
        }

        public abstract Task<System.Collections.Generic.IEnumerable<IItem>> GetItemsByQuery(string wiql, CancellationToken cancellationToken, int? pageSize = null);
        public abstract Task<IEnumerable<int>> GetWorkItemIdsByQueryAsync(string wiql, CancellationToken cancellationToken);

        /// <summary>
        /// A null ids list throws on Count. An empty list returns without a query, so the IN clause
        /// never has zero values.
        /// </summary>
        public IEnumerable<IItem> GetWorkItemsForIds(IList<int> ids, CancellationToken cancellationToken)
        {
            if (ids.Count == 0)
                return Enumerable.Empty<IItem>();

            // Single quotes in the project name are doubled to escape them inside the WIQL string
            // literal: Dev's becomes 'Dev''s'. Ids [3, 7] become IN (3,7). A null project name
            // becomes an empty literal.
            var wiql = $"SELECT [System.Id], [System.Title] FROM WorkItems WHERE [System.TeamProject] = '{ProjectName?.Replace("'", "''")}' AND [System.Id] IN ({string.Join(",", ids)}) ORDER BY [System.ChangedDate] DESC";

            // No page size is passed here, unlike the incremental sync.
            return GetItemsByQuery(wiql, cancellationToken).SynchronouslyGetResult();
        }

        public abstract Task<IItem> CreateWorkItem(string typeName, IProject project, CancellationToken cancellationToken);

        /// <summary>
        /// Public entry point that only forwards to the abstract CreateWorkItem.
        /// </summary>
        public Task<IItem> CreateItem(string typeName, IProject project, CancellationToken cancellationToken)
        {
            return CreateWorkItem(typeName, project, cancellationToken);
        }

        public abstract Task<TestQueryResult> TestWiqlAsync(SyncProfile profile, string wiqlQuery);
    }
}
