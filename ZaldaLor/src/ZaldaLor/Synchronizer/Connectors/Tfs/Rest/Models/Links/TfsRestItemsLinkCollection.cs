/*
 * Holds the links between a TFS work item and other work items, and tracks pending link changes.
 * The constructor only copies the raw relations. Fetch must run before ItemsLinks holds anything:
 * it loads the server's relation types and keeps relations whose Rel names a type with usage
 * "workItemLink". Add queues new links in AddedItemLinks, and Remove moves fetched links to
 * RemovedItemLinks. The parent methods work through these two on the reversed
 * System.LinkTypes.Hierarchy link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsRestItemsLinkCollection : IFetchableItemsLinkCollection
    {
        public IEnumerable<IItemsLink> ItemsLinks => itemsLinksCollection;
        public IEnumerable<IItemsLink> RemovedItemLinks => removedItemsLinksCollection;
        public IEnumerable<IItemsLink> AddedItemLinks => addedItemsLinksCollection;

        private const string RELATION_TYPE = "workItemLink";

        private readonly IList<IItemsLink> removedItemsLinksCollection = new List<IItemsLink>();
        private readonly IList<IItemsLink> addedItemsLinksCollection = new List<IItemsLink>();

        private readonly IList<WorkItemRelation> relations;
        private readonly TfsCredentials tfsCredentials;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly IList<IItemsLink> itemsLinksCollection;
        /// <summary>
        /// Loaded by Fetch and read by FillItemsLinksCollection; it stays null until Fetch has run.
        /// </summary>
        private List<WorkItemRelationType> relationTypes;

        public TfsRestItemsLinkCollection(
            IEnumerable<WorkItemRelation> relations,
            TfsCredentials tfsCredentials,
            ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsCredentials = tfsCredentials ?? throw new ArgumentNullException(nameof(tfsCredentials));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));

            if (relations == null)
            {
                relations = Enumerable.Empty<WorkItemRelation>();
            }
            // Copying to an array fixes the relation set at construction, so later changes to the
            // caller's sequence are not seen.
            this.relations = relations.ToArray();

            itemsLinksCollection = new List<IItemsLink>();
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            // After the constructor relations is never null, so this only skips the server call
            // when there are no relations.
            if (relations.IsNullOrEmpty())
            {
                return;
            }

            var connection = tfsRestConnectionFactory.Create(tfsCredentials);
            var workItemHttpClient = connection.GetClient<Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient>();
            relationTypes = await workItemHttpClient.GetRelationTypesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var relationFactory = new RelationFactory();

            // Links are appended, not replaced, so each further call to Fetch adds the same links
            // again.
            foreach (var relation in relations)
            {
                FillItemsLinksCollection(relationFactory, relation);
            }
        }

        private void FillItemsLinksCollection(IRelationFactory relationFactory, WorkItemRelation relation)
        {
            foreach (var relationType in relationTypes)
            {
                // A relation is added once for every relation type it matches.
                if (IsRelationBetweenWorkItems(relation, relationType))
                {
                    var workItemRelation = relationFactory.CreateTfsWorkItemRelation(relation.Url, relation.Rel);

                    itemsLinksCollection.Add(new WorkItemsLink(workItemRelation.DestinationItemId, workItemRelation.LinkType, workItemRelation.IsReversed));
                }
            }
        }

        public void Add(IItemsLink itemsLink)
        {
            // Queued links go only to AddedItemLinks, so ItemsLinks, Remove and the parent lookup
            // do not see them.
            addedItemsLinksCollection.Add(itemsLink);
        }

        public bool Remove(IItemsLink itemsLink)
        {
            // Only a link found among the fetched links is recorded as removed; a queued or
            // unknown link returns false and changes nothing.
            if (itemsLinksCollection.Remove(itemsLink))
            {
                removedItemsLinksCollection.Add(itemsLink);

                return true;
            }

            return false;
        }

        public void AddParent(int parentId)
        {
            var currentParentLink = GetParentWorkItemLink();
            IItemsLink parentLink = new WorkItemsLink(parentId, "System.LinkTypes.Hierarchy", isReversedDirection: true);

            // Example: with fetched parent 7, AddParent(9) moves the link to 7 into
            // RemovedItemLinks and queues a link to 9, while AddParent(7) changes nothing when the
            // two links are Equal.
            if (currentParentLink.IsNone || !parentLink.Equals(currentParentLink.ValueUnsafe()))
            {
                currentParentLink.IfSome(link => Remove(link));
                Add(parentLink);
            }
        }

        public void RemoveParent()
        {
            GetParentWorkItemLink().IfSome(link => Remove(link));
        }

        public Option<int> GetParentId()
        {
            var parentWorkItemLink = GetParentWorkItemLink();
            // The cast wraps the parent's id in Some, so the result is None only when there is no
            // fetched parent link.
            return parentWorkItemLink.Bind(parentLink => (Option<int>)parentLink.DestinationItemId);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<IItemsLink> GetEnumerator()
        {
            return itemsLinksCollection.GetEnumerator();
        }

        private Option<IItemsLink> GetParentWorkItemLink()
        {
            // The parent is the first fetched link that is reversed and of type
            // System.LinkTypes.Hierarchy, compared ordinally; any later such links are ignored.
            var parentWorkItemLink = itemsLinksCollection.FirstOrDefault(link => link.IsReversedDirection && link.LinkType.Equals("System.LinkTypes.Hierarchy"));

            if (parentWorkItemLink != null)
            {
                return Option<IItemsLink>.Some(parentWorkItemLink);
            }

            return Option<IItemsLink>.None;
        }

        private bool IsRelationBetweenWorkItems(WorkItemRelation relation, WorkItemRelationType workItemRelationType)
        {
            // The Rel must equal the type's reference name exactly, and the type's usage attribute
            // must be the string "workItemLink".
            return relation.Rel.Equals(workItemRelationType.ReferenceName) &&
                   RELATION_TYPE.Equals(workItemRelationType.Attributes["usage"]);
        }
    }
}
