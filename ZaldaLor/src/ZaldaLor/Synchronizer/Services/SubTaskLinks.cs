/*
 * Keeps a TFS work item attached to one parent through reversed-direction links of a given subtask
 * link type. LinkToParentAsync first strips such links that point anywhere other than the wanted
 * parent. It then adds the parent link if it is not already there. The item is saved through the
 * TFS connector only when either step changed it. ParentPredicate decides which links count as
 * parent links.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Services
{
    public class SubTaskLinks
    {
        /// <summary>
        /// Sets child workItem to have parentWorkItem as parent mapping.
        /// </summary>
        public async Task LinkToParentAsync(IItem workItem, IItem parentWorkItem,
            ITfsWorkItemLinkType subtaskTfsWorkItemLinkType, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            // A null link type leaves the item untouched and unsaved.
            if (subtaskTfsWorkItemLinkType == null)
                return;
            
            var removed = RemoveAllOtherParentLinks(workItem, subtaskTfsWorkItemLinkType.ReferenceName, parentWorkItem);
            
            // This runs after the removal, so only a link to parentWorkItem can remain, and the
            // flag is true when that link is absent. Example: with links to A and B and parent B,
            // A is removed, B is found, nothing is added, and the item is saved once. With no
            // parent links at all, one link to the parent is added and the item is saved.
            var hasOtherParentTask = workItem.ItemsLinkCollection.ItemsLinks
                .Where(ParentPredicate(subtaskTfsWorkItemLinkType.ReferenceName))
                .None(itemsLink => itemsLink.DestinationItemId.Equals(parentWorkItem.Id));
            
            if (hasOtherParentTask)
            {
                workItem.ItemsLinkCollection.Add(new WorkItemsLink(parentWorkItem.Id,
                    subtaskTfsWorkItemLinkType.ReferenceName, isReversedDirection: true));
            }

            // Skipping the save when nothing changed avoids writing an item that is already linked
            // only to its parent.
            if (removed || hasOtherParentTask)
                await context.TfsConnector.GetItemsSink()
                    .SaveAsync(workItem, cancellationToken)
                    .ConfigureAwait(false);
        }

        private bool RemoveAllOtherParentLinks(IItem workItem, string referenceName, IItem parentTask)
        {
            // The query is copied to a list before Remove runs, so the collection is not changed
            // while it is still being enumerated. The list's count then tells the caller whether
            // anything was removed.
            var linksExceptOne = workItem.ItemsLinkCollection.ItemsLinks
                .Where(ParentPredicate(referenceName))
                .Where(itemsLink => !itemsLink.DestinationItemId.Equals(parentTask.Id))
                .ToList();
            foreach (var itemLink in linksExceptOne)
            {
                workItem.ItemsLinkCollection.Remove(itemLink);
            }

            return linksExceptOne.Count > 0;
        }

        private System.Func<IItemsLink, bool> ParentPredicate(string referenceName)
        {
            // The link type must match exactly through Equals, and forward-direction links of the
            // same type are ignored.
            return itemsLink =>
                itemsLink.LinkType.Equals(referenceName) && itemsLink.IsReversedDirection;
        }
    }
}
