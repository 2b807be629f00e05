/*
 * Mirrors a SOAP work item's related links as IItemsLink objects while keeping the work item's own
 * Links list in step. Only RelatedLink entries are mirrored, and their direction is recorded as
 * the inverse of IsForwardLink. Add and Remove change both lists. The parent helpers treat a
 * reversed hierarchy link as the parent and keep at most one by replacing it. Added and removed
 * link tracking is not offered; both properties throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Links
{
    public class TfsSoapItemsLinkCollection : IItemsLinkCollection
    {
        private const string HierarchyLinkTypeReferenceName = "System.LinkTypes.Hierarchy";

        private readonly IList tfsSoapItemLinks;
        private readonly IList<IItemsLink> itemsLinksCollection;
        private readonly WorkItemLinkTypeCollection workItemLinkTypeCollection;

        /// <summary>
        /// A read-only wrapper over the live list, so later Add or Remove calls show through it.
        /// </summary>
        public IEnumerable<IItemsLink> ItemsLinks => new ReadOnlyCollection<IItemsLink>(itemsLinksCollection);

        public IEnumerable<IItemsLink> RemovedItemLinks => throw new NotImplementedException("Removed links are not tracked in SOAP");

        public IEnumerable<IItemsLink> AddedItemLinks => throw new NotImplementedException("Added links are not tracked in SOAP");

        public TfsSoapItemsLinkCollection(WorkItem workItem)
        {
            // Holds the work item's own list, not a copy, so changes here modify the work item.
            tfsSoapItemLinks = workItem.Links;
            workItemLinkTypeCollection = workItem.Store.WorkItemLinkTypes;
            // Links that are not RelatedLink, such as hyperlinks, stay in the SOAP list but are
            // not mirrored here.
            itemsLinksCollection = tfsSoapItemLinks
                                    .OfType<RelatedLink>()
                                    .Map(link => new WorkItemsLink(
                                        link.RelatedWorkItemId,
                                        link.LinkTypeEnd.LinkType.ReferenceName,
                                        !link.LinkTypeEnd.IsForwardLink))
                                    .Cast<IItemsLink>()
                                    .ToList();
        }

        /// <summary>
        /// The link type and direction are mapped to a SOAP end by FindWorkItemLinkTypeEnd. The
        /// mirrored list is updated first, so a failure while building the RelatedLink leaves the
        /// two lists out of step.
        /// </summary>
        public void Add(IItemsLink itemsLink)
        {
            itemsLinksCollection.Add(itemsLink);
            tfsSoapItemLinks.Add(new RelatedLink(FindWorkItemLinkTypeEnd(itemsLink), itemsLink.DestinationItemId));
        }

        /// <summary>
        /// Removal from the mirrored list decides the result. Only the first matching SOAP link is
        /// removed, and if none matches, the method still returns true with only the mirrored list
        /// changed.
        /// </summary>
        public bool Remove(IItemsLink itemsLink)
        {
            if (itemsLinksCollection.Remove(itemsLink))
            {
                tfsSoapItemLinks.OfType<RelatedLink>()
                    .Find(link =>
                    {
                        WorkItemsLink tfsSoapItemLink = new(link.RelatedWorkItemId, link.LinkTypeEnd.LinkType.ReferenceName, !link.LinkTypeEnd.IsForwardLink);
                        return tfsSoapItemLink.EqualToRelatedLink(itemsLink);
                    })
                    .IfSome(relatedLink =>
                    {
                        tfsSoapItemLinks.Remove(relatedLink);
                    });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Example: current parent 5 and AddParent(7) removes the link to 5 and adds a reversed
        /// hierarchy link to 7. AddParent(5) with parent 5 changes nothing.
        /// </summary>
        public void AddParent(int parentId)
        {
            var parentLink = GetParentWorkItemLink();
            IItemsLink newParentLink = new WorkItemsLink(parentId, HierarchyLinkTypeReferenceName, true);
            if (parentLink.IsNone || !newParentLink.Equals(parentLink.ValueUnsafe()))
            {
                parentLink.IfSome((IItemsLink link) => { Remove(link); });
                Add(newParentLink);
            }
        }

        /// <summary>
        /// Does nothing when there is no parent link.
        /// </summary>
        public void RemoveParent()
        {
            GetParentWorkItemLink().IfSome((IItemsLink link) => { Remove(link); });
        }

        /// <summary>
        /// The int result converts implicitly to Some; no parent link gives None.
        /// </summary>
        public Option<int> GetParentId()
        {
            Option<IItemsLink> parentLink = GetParentWorkItemLink();
            return parentLink.Bind<int>((parentLink) => parentLink.DestinationItemId);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<IItemsLink> GetEnumerator()
        {
            return itemsLinksCollection.GetEnumerator();
        }

        /// <summary>
        /// Takes the first reversed link whose type is exactly "System.LinkTypes.Hierarchy"
        /// (ordinal, case-sensitive), so only one parent is ever reported.
        /// </summary>
        private Option<IItemsLink> GetParentWorkItemLink()
        {
            IItemsLink? parentLink = itemsLinksCollection
                                       .FirstOrDefault((IItemsLink link) => link.IsReversedDirection && link.LinkType.Equals(HierarchyLinkTypeReferenceName));
            if (parentLink != null)
            {
                return Some(parentLink);
            }
            return None;
        }

        /// <summary>
        /// Returns null when no link type has the given reference name. A non-reversed link maps to
        /// the forward end and a reversed link to the reverse end, matching how the constructor
        /// sets the direction.
        /// </summary>
        private WorkItemLinkTypeEnd FindWorkItemLinkTypeEnd(IItemsLink itemsLink)
        {
            WorkItemLinkType linkType = workItemLinkTypeCollection.FirstOrDefault(linkType => linkType.ReferenceName.Equals(itemsLink.LinkType));

            if (!itemsLink.IsReversedDirection)
            {
                return linkType?.ForwardEnd;
            }
            else
            {
                return linkType?.ReverseEnd;
            }
        }
    }
}
