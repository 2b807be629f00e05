/*
 * Reads and creates work items for one project through the work item tracking REST client. WIQL
 * queries go to the server, and each returned reference is then loaded on its own through a
 * fetchable item built by the injected factory. The project name, credentials and connection
 * factory are held for the life of the instance. TestWiqlAsync is different: it takes credentials
 * from the profile passed to it and turns any failure into a failed result instead of throwing.
 */
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestItemsSource : TfsItemsSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestItemsSource));

        private readonly IFetchableFactory fetchableFactory;
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestItemsSource(
            string projectName,
            SynchronizationProfile synchronizationProfile,
            IFetchableFactory fetchableFactory,
            TfsCredentials tfsCredentials,
            ITfsRestConnectionFactory tfsRestConnectionFactory) : base(synchronizationProfile, projectName)
        {
            // The base constructor has already run with this profile by the time this check
            // throws.
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException(nameof(synchronizationProfile));
            }

            this.fetchableFactory = fetchableFactory ?? throw new ArgumentNullException(nameof(fetchableFactory));
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public override async Task<IItem> GetItem(int itemId, CancellationToken cancellationToken)
        {
            // The item starts empty and holds data only once Fetch completes, so the await must
            // come before it is returned.
            var tfsRestItem = fetchableFactory.CreateFetchableItem(itemId, tfsCredentials, syncProfile.HostedTfs, syncProfile.TfsProject);
            await tfsRestItem.Fetch(cancellationToken).ConfigureAwait(false);

            return tfsRestItem;
        }

        /// <summary>
        /// The query is scoped to ProjectName, and pageSize caps how many references come back;
        /// null means no cap. Each returned item is then fetched on its own and in turn, so a query
        /// matching 50 items costs 1 query call plus 50 fetches. The items keep the order the
        /// server returned.
        /// </summary>
        public override async Task<IEnumerable<IItem>> GetItemsByQuery(string wiqlQuery, CancellationToken cancellationToken, int? pageSize = null)
        {
            Log.Debug("Sending query: " + wiqlQuery);

            IList<IItem> items = new List<IItem>();

            var wiql = new Wiql
            {
                Query = wiqlQuery
            };

            var connection = tfsRestConnectionFactory.Create(tfsCredentials);

            var workItemTrackingClient = connection.GetClient<WorkItemTrackingHttpClient>();

            // timePrecision asks WIQL to compare dates down to the time of day, not just the day.
            var result = await workItemTrackingClient
                .QueryByWiqlAsync(wiql, this.ProjectName, timePrecision: true, top: pageSize, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            foreach (var workItemReference in result.WorkItems)
            {
                var tfsRestItem = fetchableFactory.CreateFetchableItem(workItemReference.Id, tfsCredentials, syncProfile.HostedTfs, syncProfile.TfsProject);
                await tfsRestItem.Fetch(cancellationToken).ConfigureAwait(false);

                items.Add(tfsRestItem);
            }

            return items;
        }

        /// <summary>
        /// Runs the same scoped query with no top limit and returns only the ids, without fetching
        /// any item.
        /// </summary>
        public override async Task<IEnumerable<int>> GetWorkItemIdsByQueryAsync(string wiqlQuery, CancellationToken cancellationToken)
        {
            Log.Debug("Sending query for IDs: " + wiqlQuery);
            var wiql = new Wiql
            {
                Query = wiqlQuery
            };

            var connection = tfsRestConnectionFactory.Create(tfsCredentials);
            var workItemTrackingClient = connection.GetClient<WorkItemTrackingHttpClient>();

            var result = await workItemTrackingClient
                .QueryByWiqlAsync(wiql, this.ProjectName, timePrecision: true, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Select is lazy, so the ids are read from the result only when the caller enumerates
            // them.
            return result.WorkItems.Select(workItemReference => workItemReference.Id);
        }

        public override async Task<IItem> CreateWorkItem(
            string typeName,
            IProject project,
            CancellationToken cancellationToken)
        {
            // The new item is fetched before it is returned, so a caller gets it already populated
            // from the server.
            var tfsRestItem = fetchableFactory.CreateFetchableEmptyItem(typeName, project, tfsCredentials);
            await tfsRestItem.Fetch(cancellationToken).ConfigureAwait(false);
            return tfsRestItem;
        }

        /// <summary>
        /// Uses the profile's own credentials, not the ones held by this instance, and passes no
        /// project, so the query is not scoped to ProjectName. It cannot be cancelled.
        /// </summary>
        public override async Task<TestQueryResult> TestWiqlAsync(SyncProfile profile, string wiqlQuery)
        {
            Log.Debug("Testing Wiql query: " + wiqlQuery);

            var connection = tfsRestConnectionFactory.Create(profile.GetTfsCredentials());
            var workItemTrackingClient = connection.GetClient<WorkItemTrackingHttpClient>();
            try
            {
                var result = await workItemTrackingClient.QueryByWiqlAsync(new Wiql
                {
                    Query = wiqlQuery
                }, cancellationToken: CancellationToken.None).ConfigureAwait(false);

                // The count is the number of work item references the query returned.
                return TestQueryResult.Successful(GetWiqlResultsUrl(profile, wiqlQuery), result.WorkItems.Count());
            }
            catch (Exception exception)
            {
                // Any exception, including a WIQL syntax error reported by the server, becomes a
                // failed result carrying only its message.
                return TestQueryResult.Failed(exception.Message);
            }
        }

        /// <summary>
        /// The query text is URL encoded into the link.
        /// </summary>
        private string GetWiqlResultsUrl(SyncProfile profile, string wiqlQuery)
        {
            // For example, a query of "a b" becomes "wiql=a%20b" after the TFS URL and project
            // path.
            return $"{profile.TfsUrl}/{profile.TfsProject}/_queries/query/?wiql={Uri.EscapeDataString(wiqlQuery)}";
        }
    }
}
