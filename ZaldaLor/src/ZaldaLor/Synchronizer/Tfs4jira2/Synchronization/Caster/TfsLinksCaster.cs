using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ISynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using static LanguageExt.Prelude;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster
{
    /// <summary>
    /// Used for creating ItemsLink instance for a work item and for extracting work item's links into an ItemsLink list.
    /// </summary>
    public class TfsLinksCaster
    {
        private readonly ISynchronizationProfile synchronizationProfile;

        public TfsLinksCaster(ISynchronizationProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile;
        }

        /// <summary>
        /// Returns all work item links between work items for which mapping is defined.
        /// </summary>
        public virtual IList<ItemsLink> GetWorkItemLinks(IItem workItem)
        {
            var itemsLinks = new List<ItemsLink>();
            int currentWorkItemId = workItem.Id;

            foreach (var itemsLink in workItem.ItemsLinkCollection.ItemsLinks)
            {
                // A reversed link stores the current item at its forward end. For item 10 with a
                // reversed link to 20, backward is 20 and forward is 10.
                var isForwardDirection = !itemsLink.IsReversedDirection;
                var backwardEndWorkItemId = isForwardDirection ? currentWorkItemId : itemsLink.DestinationItemId;
                var forwardEndWorkItemId = isForwardDirection ? itemsLink.DestinationItemId : currentWorkItemId;
                // Link types with no mapping give None and add nothing.
                var linkTypesMappingOption = GetLinkTypesMappingByTfsLinkType(itemsLink.LinkType);

                var itemsLinkOption = linkTypesMappingOption.Select(linkTypesMapping =>
                    CreateItemsLinkModel(linkTypesMapping, backwardEndWorkItemId, forwardEndWorkItemId));

                itemsLinkOption.IfSome(createdItemsLink =>
                {
                    itemsLinks.Add(createdItemsLink);
                    return Unit.Default;
                });
            }

            return itemsLinks;
        }
        
        /// <summary>
        /// Adds TFS work item links to a work item.
        /// </summary>
        public virtual IItem AddWorkItemLinks(IItem workItem, IList<ItemsLink> itemsLinks, Domain.Entity.SynchronizationDirection synchronizationDirection)
        {
            foreach (var itemsLink in itemsLinks)
            {
                var workItemsLink = this.GetWorkItemsLink(itemsLink, workItem.Id);

                // Inverted mappings flip the direction only when writing from Jira to TFS.
                if (Domain.Entity.SynchronizationDirection.JiraToTfs == synchronizationDirection
                    && itemsLink.IsLinkDirectionInverted)
                {
                    workItemsLink.IsReversedDirection = !workItemsLink.IsReversedDirection;
                }

                workItem.ItemsLinkCollection.Add(workItemsLink);
            }

            return workItem;
        }

        /// <summary>
        /// Removes TFS work item links from a work item. Only links that represent TFS work item links defined in
        /// mapping of TFS links to JIRA links are taken into account.
        /// </summary>
        public virtual IItem RemoveWorkItemLinks(IItem workItem, IList<ItemsLink> itemsLinksToRemove)
        {
            var currentWorkItemId = workItem.Id;

            foreach (var itemsLink in itemsLinksToRemove)
            {
                Log.Debug($"Trying to remove link {itemsLink} from work item #{workItem.Id}");

                // Throws when an id or the TFS link type is missing, or when this item is on
                // neither end.
                var workItemsLink = this.GetWorkItemsLink(itemsLink, currentWorkItemId);
                workItem.ItemsLinkCollection.Remove(workItemsLink);

                // In TFS it is not important if link is defined from backward-linked work item or forward-linked
                // work item. 
                // To correctly handle removing TFS links, we need to check it both ways - it's possible that each 
                // JIRA link represents TFS link that is defined in any of those two ways.
                workItemsLink.IsReversedDirection = !workItemsLink.IsReversedDirection;
                workItem.ItemsLinkCollection.Remove(workItemsLink);
            }

            return workItem;
        }

        /// <summary>
        /// Builds the link as seen from the current item: the target is the other end, reversed
        /// when the current item is the second end. For link (10, 20) and current item 20, the
        /// target is 10 and the link is reversed.
        /// </summary>
        private IItemsLink GetWorkItemsLink(ItemsLink itemsLink, int currentWorkItemId)
        {
            if (itemsLink.TfsWorkItem1Id.IsNone || itemsLink.TfsWorkItem2Id.IsNone)
            {
                throw new SynchronizationException(
                    $"Cannot create TfsWorkItemsLink from {itemsLink}, because at least one work item id is missing");
            }

            if (string.IsNullOrEmpty(itemsLink.TfsLinkType))
            {
                throw new SynchronizationException(
                    $"Cannot create TfsWorkItemsLink from {itemsLink}, because TFS link type is not present");
            }

            var tfsLinkType = itemsLink.TfsLinkType;
            var isForward = IsLinkForward(itemsLink, currentWorkItemId);
            return new WorkItemsLink(
                isForward
                    ? itemsLink.TfsWorkItem2Id.ValueUnsafe()
                    : itemsLink.TfsWorkItem1Id.ValueUnsafe(),
                tfsLinkType, !isForward);
        }

        private ItemsLink CreateItemsLinkModel(ItemsLinkTypesMapping linkTypesMapping, int backwardEndWorkItemId,
            int forwardEndWorkItemId)
        {
            var jiraLinkType = linkTypesMapping.JiraLinkType;
            var tfsLinkType = linkTypesMapping.TfsLinkType;

            return new ItemsLink(jiraLinkType, backwardEndWorkItemId, forwardEndWorkItemId, tfsLinkType,
                linkTypesMapping.IsLinkDirectionInverted);
        }

        /// <summary>
        /// A null from FirstOrDefault converts to None. Only the first linking configuration is
        /// searched.
        /// </summary>
        private Option<ItemsLinkTypesMapping> GetLinkTypesMappingByTfsLinkType(string tfsLinkType)
        {
            var linksMap = synchronizationProfile.ItemsLinkingConfigurations.FirstOrDefault();
            var linksMapping = linksMap?.LinkTypesMappings.FirstOrDefault(linkTypesMapping =>
                linkTypesMapping.TfsLinkType.Equals(tfsLinkType));
            return linksMapping;
        }

        /// <summary>
        /// The first id is checked first, so a link whose two ids are equal counts as forward.
        /// </summary>
        private bool IsLinkForward(ItemsLink itemsLink, int currentWorkItemId)
        {
            if (Some(currentWorkItemId).Equals(itemsLink.TfsWorkItem1Id))
            {
                return true;
            }

            if (Some(currentWorkItemId).Equals(itemsLink.TfsWorkItem2Id))
            {
                return false;
            }

            throw new SynchronizationException($"Cannot say if link {itemsLink} is forward or backward," +
                                               $" because the link is not related to given work item (#{currentWorkItemId})");
        }
        
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsLinksCaster));

    }
}
