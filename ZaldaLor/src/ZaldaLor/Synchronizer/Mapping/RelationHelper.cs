/*
 * Locates and builds work item links in TFS through its REST work item client. Both methods
 * identify a linked item by a URL made of the profile's TFS address and project plus the item id.
 * Both use RelationFactory to derive a link type from a URL and relation name. GetRelationIndex
 * reads an existing item's relations from the server, while GetTfsWorkItemRelations works only
 * from the links an item has added locally and makes no server call.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using ZaldaLor.Synchronizer.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Mapping
{
    public class RelationHelper : IRelationHelper
    {
        private readonly TfsCredentials tfsCredentials;

        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        /// <summary>
        /// Built once from the profile; relation URLs returned by the server are compared against
        /// it, so it must match the server's form apart from letter case.
        /// </summary>
        private readonly string workItemsEndpointUrl;

        public RelationHelper(SynchronizationProfile synchronizationProfile, ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException("synchronizationProfile");
            }

            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException("tfsRestConnectionFactory");
            this.tfsCredentials = synchronizationProfile.TfsCredentials;
            this.workItemsEndpointUrl = synchronizationProfile.TfsUrl + "/" + synchronizationProfile.TfsProject + "/_apis/wit/workItems";
        }

        /// <summary>
        /// Returns the position in the fetched item's Relations list of the first relation that
        /// points at the link's destination and has the link's type. It returns null when the item
        /// has no relations or none match. For destination id 42 the URL compared is the endpoint
        /// followed by /42.
        /// </summary>
        public async Task<int?> GetRelationIndex(int itemId, IItemsLink link, CancellationToken cancellationToken)
        {
            IRelationFactory relationFactory = new RelationFactory();
            // A new connection is requested from the factory on every call.
            WorkItemTrackingHttpClient workItemHttpClient = tfsRestConnectionFactory.Create(tfsCredentials).GetClient<WorkItemTrackingHttpClient>();

            Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models.WorkItem workItem = await workItemHttpClient.GetWorkItemAsync(itemId, null, null, WorkItemExpand.Relations, null, cancellationToken).ConfigureAwait(false);

            string linkItemUrl = string.Format("{0}/{1}", workItemsEndpointUrl, link.DestinationItemId);

            if (workItem.Relations == null)
            {
                return null;
            }

            return workItem.Relations
                .Where(relation => relation.Url.Equals(linkItemUrl, StringComparison.OrdinalIgnoreCase))
                .Select(relation => new
                               {
                                   WorkItemRelation = relation,
                                   TfsWorkItemRelation = relationFactory.CreateTfsWorkItemRelation(relation.Url, relation.Rel)
                               })
                .Where(pair => pair.TfsWorkItemRelation.LinkType.Equals(link.LinkType, StringComparison.OrdinalIgnoreCase))
                .Select(pair => (int?)workItem.Relations.IndexOf(pair.WorkItemRelation))
                .FirstOrDefault(index => index >= 0);
        }

        /// <summary>
        /// The Select is deferred, so relations are created only when the result is enumerated, and
        /// anew on each enumeration.
        /// </summary>
        public IEnumerable<TfsWorkItemRelation> GetTfsWorkItemRelations(IItem item)
        {
            IRelationFactory relationFactory = new RelationFactory();
            return item.ItemsLinkCollection.AddedItemLinks.Select(link =>
                                                                         {
                                                                             string destItemUrl = string.Format("{0}/{1}", workItemsEndpointUrl, link.DestinationItemId);
                                                                             return relationFactory.CreateTfsWorkItemRelation(destItemUrl, link.LinkType, link.IsReversedDirection);
                                                                         });
        }
    }
}
