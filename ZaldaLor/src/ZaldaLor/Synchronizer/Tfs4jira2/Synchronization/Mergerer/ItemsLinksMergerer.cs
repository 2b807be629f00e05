/*
 * Compares the links of one Jira issue with the links of its paired TFS work item and sorts each
 * unmatched link into one of four buckets: create in Jira, create in TFS, remove from Jira or
 * remove from TFS. Each Jira link is first enriched with TFS work item ids, and each TFS link with
 * Jira issue keys, so both sides can be matched with ItemsLink equality. Links whose four ends are
 * not all resolved are skipped. Every other link is reported to the known-links service with its
 * pair, if any. For links with no pair, the service's answer and the synchronization direction
 * pick the bucket.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using LanguageExt;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Enricher;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Mergerer
{
    /// <summary>
    /// Inputs for one merge: both link lists, the issue key and work item id that identify the
    /// synchronized pair, and the direction that decides whether an unmatched known link is removed
    /// or recreated.
    /// </summary>
    public class ItemsLinksMergeData
    {
        internal IList<ItemsLink> JiraItemsLinks { get; }
        internal IList<ItemsLink> TfsItemsLinks { get; }
        internal string IssueKey { get; }
        internal int WorkItemId { get; }
        internal SynchronizationDirection SynchronizationDirection { get; }

        public ItemsLinksMergeData(IList<ItemsLink> jiraItemsLinks, IList<ItemsLink> tfsItemsLinks, string issueKey, int workItemId, SynchronizationDirection synchronizationDirection)
        {
            JiraItemsLinks = jiraItemsLinks;
            TfsItemsLinks = tfsItemsLinks;
            IssueKey = issueKey;
            WorkItemId = workItemId;
            SynchronizationDirection = synchronizationDirection;
        }
    }

    public class ItemsLinksMergerer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ItemsLinksMergerer));

        private readonly KnownItemsLinksService knownItemsLinksService;
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly ItemsLinkEnricher itemsLinkEnricher;

        public ItemsLinksMergerer()
        {
        }

        public ItemsLinksMergerer(KnownItemsLinksService knownItemsLinksService, SynchronizationProfile synchronizationProfile,
            ItemsLinkEnricher itemsLinkEnricher)
        {
            this.knownItemsLinksService = knownItemsLinksService;
            this.synchronizationProfile = synchronizationProfile;
            this.itemsLinkEnricher = itemsLinkEnricher;
        }

        /// <summary>
        /// Jira links are processed before TFS links. Both helpers are lazy iterators, so the
        /// enricher and database calls happen only as these loops run. A link found on both sides
        /// adds nothing to the result.
        /// </summary>
        public virtual MergedItemsLinks Merge(SynchronizationContext context, ItemsLinksMergeData itemsLinksMergeData, CancellationToken cancellationToken)
        {
            MergedItemsLinks mergedItemsLinks = new MergedItemsLinks();

            Log.Debug($"Looking for not synchronized links among Jira issue ({itemsLinksMergeData.IssueKey}) {itemsLinksMergeData.JiraItemsLinks.Count} link(s)," +
                $" and TFS work item (#{itemsLinksMergeData.WorkItemId}) {itemsLinksMergeData.TfsItemsLinks.Count} link(s)");

            foreach (MergedItemsLinks mergedItemsLinksJira in FindJiraLinksWithoutPair(itemsLinksMergeData))
            {
                mergedItemsLinks.AddItemsLinks(mergedItemsLinksJira);
            }

            foreach (MergedItemsLinks mergedItemsLinksTfs in FindTfsLinksWithoutPair(context, itemsLinksMergeData, cancellationToken))
            {
                mergedItemsLinks.AddItemsLinks(mergedItemsLinksTfs);
            }

            return mergedItemsLinks;
        }

        private IEnumerable<MergedItemsLinks> FindJiraLinksWithoutPair(ItemsLinksMergeData itemsLinksMergeData)
        {
            foreach (ItemsLink jiraLink in itemsLinksMergeData.JiraItemsLinks)
            {
                ItemsLink enrichedJiraLinkModel = itemsLinkEnricher.FillTfsWorkItemIds(jiraLink, synchronizationProfile);
                
                // The continue comes before the database call, so a link with an unresolved end is
                // neither recorded nor merged.
                if (IsAnyLinkEndNotSynchronized(enrichedJiraLinkModel))
                    continue;

                // Each TFS link acts as link1 in ItemsLinkPair, so its IsLinkDirectionInverted
                // flag decides how the ends are compared. No match gives None.
                Option<ItemsLink> pairedTfsLink = itemsLinksMergeData.TfsItemsLinks.FirstOrDefault(tfsLink => tfsLink.Equals(enrichedJiraLinkModel));
                // The service is called for every fully resolved link, paired or not, with None
                // for the missing side.
                bool isItemsLinkKnown = knownItemsLinksService.UpdateDatabaseAndTellIfItemsLinkIsKnown(enrichedJiraLinkModel, pairedTfsLink,
                    itemsLinksMergeData.IssueKey, itemsLinksMergeData.WorkItemId, synchronizationProfile);

                if (pairedTfsLink.IsNone)
                {
                    yield return FillListOfItemLinksToMergeBasedOnJira(itemsLinksMergeData, isItemsLinkKnown, enrichedJiraLinkModel);
                }
            }
        }

        /// <summary>
        /// An unpaired Jira link that the service reports as known is queued for removal from Jira
        /// under TfsToJira. Any other case queues it for creation in TFS, for instance a known link
        /// under JiraToTfs or an unknown one under TfsToJira.
        /// </summary>
        private MergedItemsLinks FillListOfItemLinksToMergeBasedOnJira(ItemsLinksMergeData itemsLinksMergeData, bool isItemsLinkKnown, ItemsLink enrichedJiraLinkModel)
        {
            MergedItemsLinks mergedItemsLinks = new MergedItemsLinks();

            if (isItemsLinkKnown && SynchronizationDirection.TfsToJira == itemsLinksMergeData.SynchronizationDirection)
            {
                mergedItemsLinks.ItemsLinksToRemoveFromJira.Add(enrichedJiraLinkModel);
            }
            else
            {
                mergedItemsLinks.ItemsLinksToCreateInTfs.Add(enrichedJiraLinkModel);
            }

            return mergedItemsLinks;
        }

        /// <summary>
        /// Mirrors FindJiraLinksWithoutPair. TFS links are enriched with Jira keys through the
        /// context, with the token passed to the enricher, and here each Jira link is link1 in the
        /// equality check.
        /// </summary>
        private IEnumerable<MergedItemsLinks> FindTfsLinksWithoutPair(SynchronizationContext context, ItemsLinksMergeData itemsLinksMergeData, CancellationToken cancellationToken)
        {
            foreach (ItemsLink tfsLink in itemsLinksMergeData.TfsItemsLinks)
            {
                ItemsLink enrichedTfsLinkModel = itemsLinkEnricher.FillJiraIssueKeys(context, tfsLink, cancellationToken);

                if (IsAnyLinkEndNotSynchronized(enrichedTfsLinkModel))
                    continue;

                Option<ItemsLink> pairedJiraLink = itemsLinksMergeData.JiraItemsLinks.FirstOrDefault(jiraLink => jiraLink.Equals(enrichedTfsLinkModel));
                bool isItemsLinkKnown = knownItemsLinksService.UpdateDatabaseAndTellIfItemsLinkIsKnown(pairedJiraLink, enrichedTfsLinkModel,
                    itemsLinksMergeData.IssueKey, itemsLinksMergeData.WorkItemId, synchronizationProfile);

                if (pairedJiraLink.IsNone)
                {
                    yield return FillListOfItemLinksToMergeBasedOnTfs(itemsLinksMergeData, isItemsLinkKnown, enrichedTfsLinkModel);
                }
            }
        }

        /// <summary>
        /// An unpaired TFS link reported as known is queued for removal from TFS under JiraToTfs.
        /// Otherwise it is queued for creation in Jira.
        /// </summary>
        private MergedItemsLinks FillListOfItemLinksToMergeBasedOnTfs(ItemsLinksMergeData itemsLinksMergeData, bool isItemsLinkKnown, ItemsLink enrichedTfsLinkModel)
        {
            MergedItemsLinks mergedItemsLinks = new MergedItemsLinks();

            if (isItemsLinkKnown && SynchronizationDirection.JiraToTfs == itemsLinksMergeData.SynchronizationDirection)
            {
                mergedItemsLinks.ItemsLinksToRemoveFromTfs.Add(enrichedTfsLinkModel);
            }
            else
            {
                mergedItemsLinks.ItemsLinksToCreateInJira.Add(enrichedTfsLinkModel);
            }

            return mergedItemsLinks;
        }

        /// <summary>
        /// A link is complete only when both Jira keys and both TFS ids are Some. A single None
        /// skips it, for example a linked issue with no work item counterpart.
        /// </summary>
        private bool IsAnyLinkEndNotSynchronized(ItemsLink itemsLink)
        {
            bool isLinkNotCompletelySynchronized = itemsLink.JiraIssue1Key.IsNone || itemsLink.JiraIssue2Key.IsNone || itemsLink.TfsWorkItem1Id.IsNone || itemsLink.TfsWorkItem2Id.IsNone;

            if (isLinkNotCompletelySynchronized)
            {
                Log.Debug($"Skipping link {itemsLink}, because not all items are synchronized");
            }

            return isLinkNotCompletelySynchronized;
        }

        /// <summary>
        /// Result buckets. Each list starts empty, and AddItemsLinks appends another instance's
        /// lists without removing duplicates.
        /// </summary>
        public class MergedItemsLinks
        {
            public readonly List<ItemsLink> ItemsLinksToCreateInJira;
            public readonly List<ItemsLink> ItemsLinksToCreateInTfs;
            public readonly List<ItemsLink> ItemsLinksToRemoveFromJira;
            public readonly List<ItemsLink> ItemsLinksToRemoveFromTfs;

            public MergedItemsLinks()
            {
                ItemsLinksToCreateInJira = new List<ItemsLink>();
                ItemsLinksToCreateInTfs = new List<ItemsLink>();
                ItemsLinksToRemoveFromJira = new List<ItemsLink>();
                ItemsLinksToRemoveFromTfs = new List<ItemsLink>();
            }

            public void AddItemsLinks(MergedItemsLinks mergedItemsLinks)
            {
                ItemsLinksToCreateInJira.AddRange(mergedItemsLinks.ItemsLinksToCreateInJira);
                ItemsLinksToCreateInTfs.AddRange(mergedItemsLinks.ItemsLinksToCreateInTfs);
                ItemsLinksToRemoveFromJira.AddRange(mergedItemsLinks.ItemsLinksToRemoveFromJira);
                ItemsLinksToRemoveFromTfs.AddRange(mergedItemsLinks.ItemsLinksToRemoveFromTfs);
            }
        }
    }
}
