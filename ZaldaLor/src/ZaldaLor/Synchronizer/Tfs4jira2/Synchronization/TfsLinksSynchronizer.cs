/*
 * Applies merged link changes to a TFS work item and mirrors them in the known-links database.
 * Links are removed from the work item, new ones are added, the item is saved through the TFS
 * sink, and then the database is updated in the same order: removals first, then additions.
 */
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Mergerer;
using System.Threading;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class TfsLinksSynchronizer
    {
        private readonly KnownItemsLinksService knownItemsLinksService;
        private readonly TfsLinksCaster tfsLinksCaster;
        private readonly SynchronizationProfile synchronizationProfile;

        /// <summary>
        /// Leaves all three collaborators null; only the other constructor sets what
        /// UpdateWorkItemLinks uses.
        /// </summary>
        public TfsLinksSynchronizer()
        {
        }

        public TfsLinksSynchronizer(KnownItemsLinksService knownItemsLinksService, TfsLinksCaster tfsLinksCaster, SynchronizationProfile synchronizationProfile)
        {
            this.knownItemsLinksService = knownItemsLinksService;
            this.tfsLinksCaster = tfsLinksCaster;
            this.synchronizationProfile = synchronizationProfile;
        }

        /// <summary>
        /// Removals are applied before additions, and each caster call returns the item the next
        /// step works on. The database bookkeeping runs only after the save call.
        /// </summary>
        public virtual void UpdateWorkItemLinks(IItem tfsWorkItem, ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks, SynchronizationDirection synchronizationDirection, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Trying to update work item #{tfsWorkItem.Id} links");
            tfsWorkItem = tfsLinksCaster.RemoveWorkItemLinks(tfsWorkItem, mergedItemsLinks.ItemsLinksToRemoveFromTfs);
            tfsWorkItem = tfsLinksCaster.AddWorkItemLinks(tfsWorkItem, mergedItemsLinks.ItemsLinksToCreateInTfs, synchronizationDirection);
            // SaveAsync is routed through SynchronouslyGetResult so that this method stays
            // synchronous; it is called before either database update.
            context.TfsConnector.GetItemsSink().SaveAsync(tfsWorkItem, cancellationToken).SynchronouslyGetResult();
            // Known links are removed by their TFS part, matching the links just taken off the
            // work item.
            knownItemsLinksService.RemoveItemsLinksFromDbByTfsPart(mergedItemsLinks.ItemsLinksToRemoveFromTfs, synchronizationProfile);
            knownItemsLinksService.AddItemsLinksIntoDb(mergedItemsLinks.ItemsLinksToCreateInTfs, synchronizationProfile);
            Log.Info($"Links of work item #{tfsWorkItem.Id} updated");
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsLinksSynchronizer));
    }
}
