/*
 * Hands out the initial sync work items of a profile in batches of up to ten. On the first call
 * for a profile, or when its total is zero, it loads the full ordered list of work item ids and
 * caches it in memory by profile Guid. It also records the count on the profile as the total. Each
 * later call slices the next batch, starting at the profile's processed count, fetches those work
 * items and returns them in the cached id order. The caller is expected to advance
 * InitialSyncWorkItemsProcessed between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Mapping.WorkItem;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    public class StatefulInitialTfsItemSubsetFinder : IInitialTfsItemSubsetFinder
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(StatefulInitialTfsItemSubsetFinder));

        private const int BATCH_SIZE = 10;

        /// <summary>
        /// Cached id lists per profile Guid. They are kept for the lifetime of this instance and
        /// replaced on each refetch.
        /// </summary>
        private readonly Dictionary<Guid, List<int>> initialSyncWorkItemsIds = new Dictionary<Guid, List<int>>();

        private readonly IInitialSyncItemsSorter initialSyncItemsSorter;
        private readonly TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory;
        private readonly IConfigService configService;

        public StatefulInitialTfsItemSubsetFinder(IInitialSyncItemsSorter initialSyncItemsSorter, TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory, IConfigService configService)
        {
            this.initialSyncItemsSorter = initialSyncItemsSorter ?? throw new ArgumentNullException(nameof(initialSyncItemsSorter));
            this.tfsFieldMetaSourceFactory = tfsFieldMetaSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldMetaSourceFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }

        public async Task<IList<IItem>> GetItemsSubsetToSynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken)
        {
            var syncProfile = context.SyncProfile;
            // A profile whose fetch found no ids keeps a total of 0, so it refetches on every
            // call.
            if (syncProfile.InitialSyncWorkItemsTotal == 0 || !initialSyncWorkItemsIds.ContainsKey(syncProfile.Guid))
            {
                await FetchWorkItemIds(context, cancellationToken);
            }

            // Example: with a total of 25 and 20 processed, 5 are available and the batch size is
            // 5.
            var availableIssuesToSyncCount = syncProfile.InitialSyncWorkItemsTotal - syncProfile.InitialSyncWorkItemsProcessed;
            var currentBatchSize = Math.Min(availableIssuesToSyncCount, BATCH_SIZE);
            var workitemIdsSubset = new List<int>();
            try
            {
                var startIndex = Math.Min(syncProfile.InitialSyncWorkItemsProcessed, initialSyncWorkItemsIds[syncProfile.Guid].Count);
                var totalWorkItemsOnList = initialSyncWorkItemsIds[syncProfile.Guid].Count;
                // Both values are clamped so that GetRange stays inside the list. Example: with 12
                // ids, 10 processed and a batch of 5, the start is 10 and the count is 2.
                var workItemsToProcessCount = Math.Min(currentBatchSize, totalWorkItemsOnList - startIndex);
                workitemIdsSubset = initialSyncWorkItemsIds[syncProfile.Guid].GetRange(startIndex, workItemsToProcessCount).ToList();
            }
            catch (ArgumentException e)
            {
                // Reached when processed exceeds total. For example, with a total of 10 and 12
                // processed, the count works out to -2, GetRange throws
                // ArgumentOutOfRangeException, and the subset stays empty.
                Log.Debug($"Problem determining the workitems to sync ({syncProfile.InitialSyncWorkItemsProcessed}, {currentBatchSize}, {initialSyncWorkItemsIds[syncProfile.Guid].Count}): {e.Message}");
            }

            var workItemsToSynchronize = context.TfsConnector.GetItemsSource().GetWorkItemsForIds(workitemIdsSubset, cancellationToken).ToList();
            try
            {
                // Restores the cached id order, which the fetch may not keep. An item whose id is
                // not in the subset gets index -1 and sorts first.
                workItemsToSynchronize.Sort((itemA, itemB) => workitemIdsSubset.IndexOf(itemA.Id).CompareTo(workitemIdsSubset.IndexOf(itemB.Id)));
            }
            catch (Exception e)
            {
                // If sorting fails, the items are returned in the order they were fetched.
                Log.Error($"Not expected error during sorting. Please contact support with logs attached. Expected items: {string.Join(",", workitemIdsSubset)}. Got items: {string.Join(",", workItemsToSynchronize.Map(item => item.Id))}", e);
            }

            return workItemsToSynchronize;
        }

        private async Task FetchWorkItemIds(SynchronizationContext context, CancellationToken cancellationToken)
        {
            var syncProfile = context.SyncProfile;
            var itemsSource = context.TfsConnector.GetItemsSource();
            IList<string> allMappedTypesToLoad;
            // Uses the profile's mapped types when they can filter the query. Otherwise every type
            // name from the connection is used.
            if (TfsWorkItemTypeHelper.IsPossibleFilterByMappedWorkItemTypes(syncProfile))
            {
                allMappedTypesToLoad = TfsWorkItemTypeHelper.GetMappedTypesForQuery(syncProfile);
            }
            else
            {
                allMappedTypesToLoad = GetAllTypesFromAdo(context, cancellationToken).ToList();
            }
            // This is null when no TFS sort order is configured, and it is passed on unchanged.
            var someItemsTypesInOrder = initialSyncItemsSorter.SortTfsTypes(allMappedTypesToLoad);

            var sortedTfsItemIds = await itemsSource.GetAllWorkItemIdsForInitialSyncTimespanAsync(someItemsTypesInOrder, cancellationToken).ConfigureAwait(false);
            initialSyncWorkItemsIds[syncProfile.Guid] = sortedTfsItemIds.ToList();
            // Setting the total here is what lets the check in GetItemsSubsetToSynchronizeAsync
            // skip refetching on later calls.
            syncProfile.InitialSyncWorkItemsTotal = initialSyncWorkItemsIds[syncProfile.Guid].Count;
        }

        private IEnumerable<string> GetAllTypesFromAdo(SynchronizationContext context, CancellationToken cancellationToken)
        {
            var fieldMetaSource = tfsFieldMetaSourceFactory.GetFieldMetaSource(context.SynchronizationProfile, configService);
            return fieldMetaSource.GetAllItemTypeNames(cancellationToken);
        }
    }
}
