/*
 * Synchronizes the links between one Jira issue and its paired TFS work item. Synchronize reads
 * the issue's JSON from the Jira source and turns its links and the work item's links into
 * ItemsLink models through the casters. It filters both lists, fills the TFS link type on the Jira
 * ones, and hands both lists to the mergerer. The merged result holds four lists of links to
 * create or remove on each side. A side is updated only when the profile allows that direction and
 * at least one of its two lists is non-empty, with Jira updated before TFS. All work runs
 * synchronously, and the returned task is already completed.
 */
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Enricher;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Mergerer;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class LinksSynchronization : ISynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LinksSynchronization));

        private readonly IJiraSource jiraSource;
        private readonly ItemsLinksMergerer linksMergerer;
        private readonly JiraLinksSynchronizer jiraLinksSynchronizer;
        private readonly TfsLinksSynchronizer tfsLinksSynchronizer;
        private readonly JiraLinksFilter jiraLinksFilter;
        private readonly ITfsLinksFilter tfsLinksFilter;
        private readonly TfsLinksCaster tfsLinksCaster;
        private readonly IJiraLinksCaster jiraLinksCaster;
        private readonly ItemsLinkEnricher itemsLinkEnricher;

        public LinksSynchronization(IJiraSource jiraSource,
            ItemsLinksMergerer linksMergerer,
            JiraLinksSynchronizer jiraLinksSynchronizer,
            TfsLinksSynchronizer tfsLinksSynchronizer,
            JiraLinksFilter jiraLinksFilter,
            ITfsLinksFilter tfsLinksFilter,
            TfsLinksCaster tfsLinksCaster,
            IJiraLinksCaster jiraLinksCaster,
            ItemsLinkEnricher itemsLinkEnricher)
        {
            this.jiraSource = jiraSource;
            this.linksMergerer = linksMergerer;
            this.jiraLinksSynchronizer = jiraLinksSynchronizer;
            this.tfsLinksSynchronizer = tfsLinksSynchronizer;
            this.jiraLinksFilter = jiraLinksFilter;
            this.tfsLinksFilter = tfsLinksFilter;
            this.tfsLinksCaster = tfsLinksCaster;
            this.jiraLinksCaster = jiraLinksCaster;
            this.itemsLinkEnricher = itemsLinkEnricher;
        }

        /// <summary>
        /// Returns the same issue and work item it was given. Link changes are made through the
        /// Jira and TFS link synchronizers, not by replacing either object. Only the TFS update
        /// receives the cancellation token.
        /// </summary>
        public Task<Tuple<IJiraIssue, IItem>> Synchronize(Tuple<IJiraIssue, IItem> pairToSynchronize,
            SynchronizationDirection synchronizationDirection, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            var (jiraIssue, tfsWorkItem) = pairToSynchronize;
            string jiraIssueKey = jiraIssue.Key;

            Log.Debug($"Links synchronization between Jira issue {jiraIssueKey} and TFS work item #{tfsWorkItem.Id}. Direction: #{synchronizationDirection}");

            // The issue is fetched again as JSON for the profile. The Jira links, their filter and
            // their enrichment all read from this token rather than from the jiraIssue object.
            JToken jiraIssueJToken = jiraSource.GetIssue(jiraIssue.Key, context.SynchronizationProfile);

            IList<ItemsLink> jiraIssueLinks = PrepareJiraIssueLinks(context, jiraIssueJToken, cancellationToken);
            IList<ItemsLink> tfsWorkItemLinks = PrepareTfsWorkItemLinks(tfsWorkItem, context, cancellationToken);

            var itemsLinksMergeData = new ItemsLinksMergeData(jiraIssueLinks, tfsWorkItemLinks, jiraIssueKey,
                tfsWorkItem.Id, synchronizationDirection);

            // The mergerer decides, from both lists and the direction, which links to create or
            // remove on each side.
            ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks = linksMergerer.Merge(context, itemsLinksMergeData, cancellationToken);

            LogLinksWhichRequireSynchronization(mergedItemsLinks);

            // Both conditions must hold. A profile that does not synchronize to Jira never touches
            // Jira links, and an empty merge result skips the call entirely.
            if (context.SynchronizationProfile.ShouldSynchronizeToJira() && HaveSomeLinksToUpdateInJira(mergedItemsLinks))
            {
                jiraLinksSynchronizer.UpdateIssueLinks(jiraIssue, mergedItemsLinks, synchronizationDirection);
            }

            if (context.SynchronizationProfile.ShouldSynchronizeToTfs() && HaveSomeLinksToUpdateInTfs(mergedItemsLinks))
            {
                tfsLinksSynchronizer.UpdateWorkItemLinks(tfsWorkItem, mergedItemsLinks, synchronizationDirection, context, cancellationToken);
            }

            return Task.FromResult(new Tuple<IJiraIssue, IItem>(jiraIssue, tfsWorkItem));
        }

        /// <summary>
        /// Casts the links, filters them, then enriches each remaining link with its TFS link type.
        /// ToList runs the enricher once per link here; without it, the lazy Select would call the
        /// enricher again on every later enumeration.
        /// </summary>
        private IList<ItemsLink> PrepareJiraIssueLinks(SynchronizationContext context, JToken jiraIssue, CancellationToken cancellationToken)
        {
            IEnumerable<ItemsLink> issueLinks = jiraLinksCaster.GetIssueLinks(jiraIssue);
            issueLinks = jiraLinksFilter.Filter(jiraIssue, issueLinks);
            return issueLinks.Select(issueLink => itemsLinkEnricher.FillTfsLinkType(context, issueLink, cancellationToken)).ToList();
        }


        /// <summary>
        /// TFS links need no enrichment. The filter result is copied into a list so the merge works
        /// on a fixed set.
        /// </summary>
        private IList<ItemsLink> PrepareTfsWorkItemLinks(IItem tfsWorkItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            IList<ItemsLink> workItemLinks = tfsLinksCaster.GetWorkItemLinks(tfsWorkItem);
            workItemLinks = tfsLinksFilter.Filter(tfsWorkItem, workItemLinks, context, cancellationToken).ToList();

            return workItemLinks;
        }


        /// <summary>
        /// True when at least one link must be created in or removed from Jira. For example, one
        /// link to create and none to remove gives true.
        /// </summary>
        private static bool HaveSomeLinksToUpdateInJira(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks)
        {
            return mergedItemsLinks.ItemsLinksToCreateInJira.Count > 0 || mergedItemsLinks.ItemsLinksToRemoveFromJira.Count > 0;
        }


        /// <summary>
        /// Same check as for Jira, applied to the two TFS lists.
        /// </summary>
        private static bool HaveSomeLinksToUpdateInTfs(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks)
        {
            return mergedItemsLinks.ItemsLinksToCreateInTfs.Count > 0 || mergedItemsLinks.ItemsLinksToRemoveFromTfs.Count > 0;
        }


        /// <summary>
        /// Builds one debug message with a section for each non-empty list, each section starting
        /// on a new line with its heading. Nothing is logged when all four lists are empty.
        /// </summary>
        private static void LogLinksWhichRequireSynchronization(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks)
        {
            var haveItemsLinkToCreateInJira = mergedItemsLinks.ItemsLinksToCreateInJira.Count > 0;
            var haveItemsLinkToRemoveFromJira = mergedItemsLinks.ItemsLinksToRemoveFromJira.Count > 0;
            var haveItemsLinkToCreateInTfs = mergedItemsLinks.ItemsLinksToCreateInTfs.Count > 0;
            var haveItemsLinkToRemoveFromTfs = mergedItemsLinks.ItemsLinksToRemoveFromTfs.Count > 0;

            var itemsLinksLogBuilder = new StringBuilder();

            if (haveItemsLinkToCreateInJira)
            {
                itemsLinksLogBuilder.Append(
                    "\nItemsLinks to create in Jira:" +
                    mergedItemsLinks.ItemsLinksToCreateInJira.IterateToString("\t"));
            }

            if (haveItemsLinkToRemoveFromJira)
            {
                itemsLinksLogBuilder.Append(
                    "\nItemsLinks to remove from Jira:" +
                    mergedItemsLinks.ItemsLinksToRemoveFromJira.IterateToString("\t"));
            }

            if (haveItemsLinkToCreateInTfs)
            {
                itemsLinksLogBuilder.Append(
                    "\nItemsLinks to create in TFS:" +
                    mergedItemsLinks.ItemsLinksToCreateInTfs.IterateToString("\t"));
            }

            if (haveItemsLinkToRemoveFromTfs)
            {
                itemsLinksLogBuilder.Append(
                    "\nItemsLinks to remove from TFS:" +
                    mergedItemsLinks.ItemsLinksToRemoveFromTfs.IterateToString("\t"));
            }

            if (itemsLinksLogBuilder.Length > 0)
            {
                Log.Debug(itemsLinksLogBuilder.ToString());
            }
        }
    }
}
