/*
 * Keeps the links between one Jira issue and one TFS work item in step. Synchronize reads the Jira
 * issue as JSON, casts its links to ItemsLink values, filters them and adds a TFS link type to
 * each; TFS links are cast and passed through the injected filter. Both lists go to the mergerer,
 * which returns four sets: links to create in or remove from Jira and TFS. The Jira issue model is
 * then reloaded, and each side is written only when the profile allows that direction and its sets
 * are non-empty.
 */
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Enricher;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Mergerer;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization {
    public class LinksSynchronizer {
        private static readonly ILog Log = LogManager.GetLogger(typeof (LinksSynchronizer));
        private readonly IJiraSource jiraSource;
        private readonly IJiraLinksCaster jiraLinksCaster;
        private readonly TfsLinksCaster tfsLinksCaster;
        private readonly ItemsLinksMergerer linksMergerer;
        private readonly JiraLinksSynchronizer jiraLinksSynchronizer;
        private readonly TfsLinksSynchronizer tfsLinksSynchronizer;
        private readonly ITfsLinksFilter tfsLinksFilter;
        private readonly JiraLinksFilter jiraLinksFilter;
        private readonly ItemsLinkEnricher itemsLinkEnricher;

        /// <summary>
        /// Builds every collaborator from the context's profile. The mergerer and both side
        /// synchronizers receive the same KnownItemsLinksService instance.
        /// </summary>
        public LinksSynchronizer(SynchronizationContext context, IJiraSource jiraSource, ITfsLinksFilter tfsLinksFilter, ZaldaLor.Synchronizer.Common.Http.IAuthentication jiraAuthentication) {
            this.jiraSource = jiraSource;
            var jiraIssueCaster = new JiraSynchronizedWorkItemCaster(context.SynchronizationProfile);
            var tfsIssueCaster = new TfsSynchronizedIssueCaster();
            this.itemsLinkEnricher = new ItemsLinkEnricher(jiraSource, jiraIssueCaster, tfsIssueCaster);
            this.jiraLinksCaster = new JiraLinksCaster(context.SynchronizationProfile);
            this.tfsLinksCaster = new TfsLinksCaster(context.SynchronizationProfile);
            var knownItemsLinksService = new KnownItemsLinksService(new KnownItemsLinksFacade());
            this.linksMergerer = new ItemsLinksMergerer(knownItemsLinksService, context.SynchronizationProfile, itemsLinkEnricher);
            this.jiraLinksSynchronizer = new JiraLinksSynchronizer(new JiraSink(context.SynchronizationProfile, jiraAuthentication), knownItemsLinksService, jiraLinksCaster, context.SynchronizationProfile);
            this.tfsLinksSynchronizer = new TfsLinksSynchronizer(knownItemsLinksService, tfsLinksCaster, context.SynchronizationProfile);
            jiraLinksFilter = new JiraLinksFilter(context.SynchronizationProfile);
            this.tfsLinksFilter = tfsLinksFilter;
        }

        // for mocking
        public LinksSynchronizer(SyncProfile syncProfile, IJiraSource jiraSource, ITfsLinksFilter tfsLinksFilter, IJiraLinksCaster jiraLinksCaster, TfsLinksCaster tfsLinksCaster, ItemsLinksMergerer linksMergerer, JiraLinksSynchronizer jiraLinksSynchronizer, TfsLinksSynchronizer tfsLinksSynchronizer) {
            this.jiraSource = jiraSource;
            this.jiraLinksCaster = jiraLinksCaster;
            this.tfsLinksCaster = tfsLinksCaster;
            this.linksMergerer = linksMergerer;
            this.jiraLinksSynchronizer = jiraLinksSynchronizer;
            this.tfsLinksSynchronizer = tfsLinksSynchronizer;
            jiraLinksFilter = new JiraLinksFilter(new SynchronizationProfile(syncProfile));
            this.itemsLinkEnricher = new ItemsLinkEnricher(jiraSource, new JiraSynchronizedWorkItemCaster(new SynchronizationProfile(syncProfile)), new TfsSynchronizedIssueCaster());
            this.tfsLinksFilter = tfsLinksFilter;
        }

        /// <summary>
        /// Synchronizes info about issue links between Jira and TFS.
        /// </summary>
        /// <param name="context">Synchronization context</param>
        /// <param name="issueKey">Issue key in Jira</param>
        /// <param name="workItem">Work item in TFS</param>
        /// <param name="synchronizationDirection">Direction to synchronize</param>
        /// <returns>Tuple with Jira issue and TFS work item.</returns>
        public Tuple<IJiraIssue, IItem> Synchronize(SynchronizationContext context, string issueKey, IItem workItem, SynchronizationDirection synchronizationDirection, CancellationToken cancellationToken) {
            Log.Debug($"Links synchronization between Jira issue {issueKey} and TFS work item #{workItem.Id}. Direction: #{synchronizationDirection}");
            // The raw JSON is used only for casting and filtering Jira links; the model written to
            // later is fetched separately after the merge.
            JToken jiraIssue = jiraSource.GetIssue(issueKey, context.SynchronizationProfile);
            var jiraIssueLinks = PrepareJiraIssueLinks(context, jiraIssue, cancellationToken);
            var workItemLinks = PrepareTfsWorkItemLinks(workItem, context, cancellationToken);

            // The merge data carries both link lists together with both item identifiers and the
            // direction, so the mergerer can decide which side owns each difference.
            var mergeData = new ItemsLinksMergeData(jiraIssueLinks, workItemLinks, issueKey, workItem.Id, synchronizationDirection);
            var mergedLinks = linksMergerer.Merge(context, mergeData, cancellationToken);
            // Logging happens before the direction checks. Sets for a side the profile does not
            // synchronize are still logged, even though they are never written.
            LogLinksWhichRequireSynchronization(mergedLinks);
            // The model is loaded after merging. Both the Jira link writer and the returned tuple
            // use this object.
            var updatedJiraIssue = jiraSource.GetIssueModel(issueKey, context);

            // Both conditions must hold. For example, with a TFS-only profile, links the merge
            // wants created in Jira are skipped here. With both directions allowed but all four
            // sets empty, neither writer is called.
            if (context.SynchronizationProfile.ShouldSynchronizeToJira() && HaveSomeLinksToUpdateInJira(mergedLinks)) {
                jiraLinksSynchronizer.UpdateIssueLinks(updatedJiraIssue, mergedLinks, synchronizationDirection);
            }
            if (context.SynchronizationProfile.ShouldSynchronizeToTfs() && HaveSomeLinksToUpdateInTfs(mergedLinks)) {
                this.tfsLinksSynchronizer.UpdateWorkItemLinks(workItem, mergedLinks, synchronizationDirection, context, cancellationToken);
            }

            // Returns the issue model loaded after the merge together with the same work item
            // instance that was passed in.
            return new Tuple<IJiraIssue, IItem>(updatedJiraIssue, workItem);
        }

        /// <summary>
        /// The order is cast, then filter, then enrich. The filter also receives the issue JSON,
        /// and enrichment runs only on the links that the filter keeps.
        /// </summary>
        private IList<ItemsLink> PrepareJiraIssueLinks(SynchronizationContext context, JToken jiraIssue, CancellationToken cancellationToken) {
            var jiraIssueLinks = this.jiraLinksCaster.GetIssueLinks(jiraIssue);
            var filteredJiraIssueLinks = jiraLinksFilter.Filter(jiraIssue, jiraIssueLinks);
            // ToList forces FillTfsLinkType to run once per link now. Without it, the mergerer
            // would trigger enrichment again on every enumeration.
            var jiraIssueLinksWithType = filteredJiraIssueLinks.Select(issueLink => itemsLinkEnricher.FillTfsLinkType(context, issueLink, cancellationToken)).ToList();

            return jiraIssueLinksWithType;
        }

        /// <summary>
        /// TFS links are cast and filtered but not enriched. The filter receives the context and
        /// token, and ToList fixes the result before merging.
        /// </summary>
        private IList<ItemsLink> PrepareTfsWorkItemLinks(IItem tfsWorkItem, SynchronizationContext context, CancellationToken cancellationToken) {
            var workItemLinks = this.tfsLinksCaster.GetWorkItemLinks(tfsWorkItem);
            workItemLinks = this.tfsLinksFilter.Filter(tfsWorkItem, workItemLinks, context, cancellationToken).ToList();
            return workItemLinks;
        }

        /// <summary>
        /// Checks only counts. A non-empty create set or a non-empty remove set is enough to call
        /// the Jira writer.
        /// </summary>
        private static bool HaveSomeLinksToUpdateInJira(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks) {
            return mergedItemsLinks.ItemsLinksToCreateInJira.Count > 0 || mergedItemsLinks.ItemsLinksToRemoveFromJira.Count > 0;
        }

        /// <summary>
        /// Mirrors the Jira check for the two TFS sets.
        /// </summary>
        private static bool HaveSomeLinksToUpdateInTfs(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks) {
            return mergedItemsLinks.ItemsLinksToCreateInTfs.Count > 0 || mergedItemsLinks.ItemsLinksToRemoveFromTfs.Count > 0;
        }

        /// <summary>
        /// Builds one debug message with a newline-led section for each non-empty set, in this
        /// order: create in Jira, remove from Jira, create in TFS, remove from TFS. The message is
        /// built whether or not debug logging is enabled.
        /// </summary>
        private static void LogLinksWhichRequireSynchronization(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks) {
            var createInJira = mergedItemsLinks.ItemsLinksToCreateInJira.Count > 0;
            var removeFromJira = mergedItemsLinks.ItemsLinksToRemoveFromJira.Count > 0;

            var createInTfs = mergedItemsLinks.ItemsLinksToCreateInTfs.Count > 0;
            var removeFromTfs = mergedItemsLinks.ItemsLinksToRemoveFromTfs.Count > 0;

            StringBuilder logLinksMessageToCreate = new StringBuilder();
            if (createInJira) {
                logLinksMessageToCreate.Append("\nItemsLinks to create in Jira:" + mergedItemsLinks.ItemsLinksToCreateInJira.IterateToString("\t", ""));
            }
            if (removeFromJira) {
                logLinksMessageToCreate.Append("\nItemsLinks to remove from Jira:" + mergedItemsLinks.ItemsLinksToRemoveFromJira.IterateToString("\t", ""));
            }
            if (createInTfs) {
                logLinksMessageToCreate.Append("\nItemsLinks to create in TFS:" + mergedItemsLinks.ItemsLinksToCreateInTfs.IterateToString("\t", ""));
            }
            if (removeFromTfs) {
                logLinksMessageToCreate.Append("\nItemsLinks to remove from TFS:" + mergedItemsLinks.ItemsLinksToRemoveFromTfs.IterateToString("\t", ""));
            }
            // When all four sets are empty the builder stays empty, so no blank debug entry is
            // written.
            if (logLinksMessageToCreate.Length > 0) {
                Log.Debug(logLinksMessageToCreate.ToString());
            }
        }
    }
}
