/*
 * Reads, queries and creates TFS work items through the synchronous SOAP WorkItemStore client,
 * wraps each result in a TfsSoapItem, and returns it as an already completed task. The public
 * query methods share one private GetItemsByQuery helper, which runs the WIQL query against the
 * store and yields WorkItem objects lazily. TestWiqlAsync runs a query to count its results. It
 * also asks the project collection source for the collection URI, so it can build a link that
 * opens the same query in the web interface.
 */
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapItemsSource : TfsItemsSource
    {
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly WorkItemStore workItemStore;
        private readonly TfsSoapProjectCollectionSource tfsSoapProjectCollectionSource;

        /// <summary>
        /// workItemStore and synchronizationProfile must not be null.
        /// tfsSoapProjectCollectionSource is stored as given and is read only when a results URL is
        /// built.
        /// </summary>
        public TfsSoapItemsSource(SynchronizationProfile synchronizationProfile, WorkItemStore workItemStore, string projectName, TfsSoapProjectCollectionSource tfsSoapProjectCollectionSource) : base(synchronizationProfile, projectName)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));
            this.workItemStore = workItemStore ?? throw new ArgumentNullException(nameof(workItemStore));
            this.tfsSoapProjectCollectionSource = tfsSoapProjectCollectionSource;
        }

        public override Task<IItem> GetItem(int itemId, CancellationToken cancellationToken)
        {
            // The item is fetched from the store synchronously on the caller's thread before the
            // completed task is returned.
            var workItem = workItemStore.GetWorkItem(itemId);

            return Task.FromResult((IItem)new TfsSoapItem(workItem));
        }

        public override Task<IEnumerable<IItem>> GetItemsByQuery(string wiql, CancellationToken cancellationToken, int? pageSize = null)
        {
            // The Select is lazy, so each TfsSoapItem is built only when the caller enumerates the
            // result.
            return Task.FromResult(GetItemsByQuery(wiql, pageSize).Select(wi => new TfsSoapItem(wi)).Cast<IItem>());
        }

        public override Task<IEnumerable<int>> GetWorkItemIdsByQueryAsync(string wiql, CancellationToken cancellationToken)
        {
            // No page size is passed, so the returned collection keeps its own paging setting.
            return Task.FromResult(GetItemsByQuery(wiql).Select(wi => wi.Id));
        }

        public override Task<IItem> CreateWorkItem(string typeName, IProject project, CancellationToken cancellationToken)
        {
            var tfsProject = workItemStore.Projects[project.Name];
            // When HasDefaultTfsWorkItemTypeField is set, the type is chosen by typeName;
            // otherwise the project's first work item type is used and typeName is ignored.
            var defaultWorkItemTypeCollection = synchronizationProfile.HasDefaultTfsWorkItemTypeField ? tfsProject.WorkItemTypes[typeName] : tfsProject.WorkItemTypes[0];
            var defaultWorkItem = new TfsSoapItem(defaultWorkItemTypeCollection);
            return Task.FromResult((IItem)defaultWorkItem);
        }

        public override async Task<TestQueryResult> TestWiqlAsync(Domain.Entity.SyncProfile profile, string wiqlQuery)
        {
            Log.Debug("Testing Wiql query: " + wiqlQuery);
            try
            {
                var queryItems = await GetItemsByQuery(wiqlQuery, CancellationToken.None);
                // Count() enumerates every returned item, so the whole result set is read to
                // report its size.
                return TestQueryResult.Successful(GetWiqlResultsUrl(profile, wiqlQuery), queryItems.Count());
            }
            catch (Exception ex)
            {
                // Any failure, such as a malformed query or a connection error, becomes a failed
                // result that carries only the exception message instead of propagating.
                return TestQueryResult.Failed(ex.Message);
            }
        }

        private string GetWiqlResultsUrl(Domain.Entity.SyncProfile profile, string wiqlQuery)
        {
            var collection = tfsSoapProjectCollectionSource.GetProjectCollectionObject(profile.TfsCollection);
            // Trimming the trailing slash avoids a double slash, so a URI ending in "Coll/"
            // becomes "...Coll" before "/" and the project name are appended.
            var collectionName = collection.Uri.AbsoluteUri.TrimEnd('/');
            // The project name and query text are URL encoded.
            return collectionName + "/" + Uri.EscapeDataString(this.ProjectName) + "/_queries/query/?wiql=" + Uri.EscapeDataString(wiqlQuery);
        }

        private IEnumerable<WorkItem> GetItemsByQuery(string wiql, int? pageSize = null)
        {
            Log.Debug("Sending query: " + wiql);

            var query = new Query(workItemStore, wiql);
            ICancelableAsyncResult asyncResult = query.BeginQuery();
            // EndQuery blocks until the query started by BeginQuery has finished, which makes this
            // helper fully synchronous.
            WorkItemCollection workItems = query.EndQuery(asyncResult);

            if (pageSize.HasValue)
            {
                // The page size is applied to the returned collection only after the query has
                // completed.
                workItems.PageSize = pageSize.Value;
            }

            // OfType keeps only WorkItem elements and is evaluated lazily as the caller
            // enumerates.
            return workItems.OfType<WorkItem>();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapItemsSource));
    }
}
