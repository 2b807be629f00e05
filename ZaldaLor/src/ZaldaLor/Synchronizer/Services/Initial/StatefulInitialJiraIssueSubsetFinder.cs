/*
 * Serves Jira issues for initial synchronization in batches of at most 10. On the first call for a
 * profile, or whenever its total is 0, it fetches every issue in the profile's time window, sorts
 * them, caches their keys in memory under the profile Guid, and stores the count as
 * InitialSyncIssuesTotal. Each call then takes the next slice of keys starting at
 * InitialSyncIssuesProcessed and loads each issue again by key. This class reads
 * InitialSyncIssuesProcessed but never changes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    public class StatefulInitialJiraIssueSubsetFinder : IInitialJiraIssueSubsetFinder
    {
        private const int BATCH_SIZE = 10;

        private readonly IJiraService jiraService;
        private readonly IInitialSyncItemsSorter initialSyncItemsSorter;
        /// <summary>
        /// Sorted issue keys per profile Guid; the cache lasts as long as this instance.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> initialSyncIssueKeys = new Dictionary<Guid, List<string>>();

        public StatefulInitialJiraIssueSubsetFinder(IJiraService jiraService, IInitialSyncItemsSorter initialSyncItemsSorter)
        {
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.initialSyncItemsSorter = initialSyncItemsSorter ?? throw new ArgumentNullException(nameof(initialSyncItemsSorter));
        }

        public async Task<IList<JToken>> GetIssuesSubsetToSynchronizeAsync(
            SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            SyncProfile syncProfile = context.SyncProfile;
            // A total of 0 forces a new fetch, so a profile whose last fetch found no issues is
            // queried again on every call.
            if (syncProfile.InitialSyncIssuesTotal == 0 || !initialSyncIssueKeys.ContainsKey(syncProfile.Guid))
            {
                await FetchIssues(context, cancellationToken, syncProfile);
            }

            // Example: a total of 25 with 20 processed gives min(5, 10) = 5; if processed exceeds
            // the total, Max clamps the size to 0.
            var nextBatchSize = Math.Max(0, Math.Min(
                syncProfile.InitialSyncIssuesTotal - syncProfile.InitialSyncIssuesProcessed,
                BATCH_SIZE));
            // The start index is capped at the key count: with 25 keys and 30 processed, the start
            // is 25 and the size is 0, so an empty list comes back. Issues are fetched again by
            // key, so the returned data is current rather than what the original fetch returned.
            var nextBatch = initialSyncIssueKeys[syncProfile.Guid]
                .GetRange(Math.Min(syncProfile.InitialSyncIssuesProcessed, initialSyncIssueKeys[syncProfile.Guid].Count), nextBatchSize)
                .Select(key => jiraService.GetIssue(key, syncProfile)).ToList();

            return nextBatch;
        }

        /// <summary>
        /// Replaces any cached keys for the profile and resets the total to the new key count,
        /// keeping the order the sorter returned.
        /// </summary>
        private async Task FetchIssues(SynchronizationContext context, CancellationToken cancellationToken, SyncProfile syncProfile)
        {
            IEnumerable<JToken> unsorted = await jiraService.GetAllIssuesToSyncAsync(syncProfile.InitialSyncJiraToTfsStartTime, syncProfile.InitialSyncJiraToTfsFinishTime, context, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
            IEnumerable<JToken> sorted = initialSyncItemsSorter.SortJiraIssuesForInitialSync(unsorted);
            initialSyncIssueKeys[syncProfile.Guid] = sorted
                .Select(issue => issue["key"].Value<string>())
                .ToList();
            syncProfile.InitialSyncIssuesTotal = initialSyncIssueKeys[syncProfile.Guid].Count;
        }
    }
}
