/*
 * Runs the initial Jira-to-TFS synchronization for one profile, one step per call, with the
 * profile's InitialSyncStatus choosing the phase. In the remove phase it fetches a subset of
 * issues, skips and filters them, and then unlinks each linked issue's work item, or deletes it in
 * ResyncDeleteCreate mode, while also clearing its attachment, comment, remote-link and hierarchy
 * pairings. An empty subset resets the processed counter and switches the profile to the create
 * phase. In the create phase each remaining issue either gets a new work item, has its linked work
 * item resynchronized (ResyncUpdate mode only), or is logged as skipped. Progress, error and
 * status values live on the profile, so later calls continue from them. SetJiraReadOnlyStatuses
 * must have stored a list for the profile's Guid before either phase touches an issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Initial;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;
using ZaldaLor.Synchronizer.Utils;
using ItemNotFoundException = Microsoft.TeamFoundation.VersionControl.Client.ItemNotFoundException;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    /// <summary>
    /// Drives the initial synchronization from Jira to TFS through its two phases, keeping all
    /// progress in the SyncProfile held by the context.
    /// </summary>
    public class InitialSynchronizationJiraToTfsService : IInitialSynchronizationJiraToTfsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InitialSynchronizationJiraToTfsService));

        private readonly ITfsService tfsService;
        private readonly IJiraService jiraService;
        private readonly ISynchronizationService synchronizationService;
        private readonly IInitialSyncLogService initialSyncLogService;
        private readonly IFilterService filterService;
        private readonly FieldMapperToTfs fieldMapperToTfs;
        private readonly InitialSynchronizationPairSynchronizer initialSynchronizationPairSync;
        /// <summary>
        /// Read-only Jira status names keyed by profile Guid, filled only through
        /// SetJiraReadOnlyStatuses. Both phases read it with the indexer, so a profile with no
        /// entry throws KeyNotFoundException as soon as an issue reaches that check.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> initialSyncJiraReadOnlyStatuses = new Dictionary<Guid, List<string>>();
        private readonly IInitialSynchronizationAnalyticsService initialSynchronizationAnalyticsService;
        private readonly IAnalytics analytics;
        private readonly IPairingService<AttachmentPair, long, long> attachmentPairingService;
        private readonly IPairingService<CommentPair, long, long> commentPairingService;
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;
        private readonly IInitialJiraIssueSubsetFinder issueSubsetFinder;
        private readonly SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard;
        private readonly KnownHierarchyLinksService knownHierarchyLinksService;

        public InitialSynchronizationJiraToTfsService(
            IJiraService jiraService,
            ITfsService tfsService,
            ISynchronizationService synchronizationService,
            IInitialSyncLogService initialSyncLogService,
            IFilterService filterService,
            FieldMapperToTfs fieldMapperToTfs,
            InitialSynchronizationPairSynchronizer initialSynchronizationPairSync,
            IInitialSynchronizationAnalyticsService initialSynchronizationAnalyticsService,
            IAnalytics analytics,
            IPairingService<CommentPair, long, long> commentPairingService,
            IPairingService<AttachmentPair, long, long> attachmentPairingService,
            IPairingService<RemoteLinkPair, string, string> remoteLinkPair,
            IInitialJiraIssueSubsetFinder issueSubsetFinder,
            SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard,
            KnownHierarchyLinksService knownHierarchyLinksService
        )
        {
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.tfsService = tfsService ?? throw new ArgumentNullException(nameof(tfsService));
            this.synchronizationService = synchronizationService ?? throw new ArgumentNullException(nameof(synchronizationService));
            this.initialSyncLogService = initialSyncLogService ?? throw new ArgumentNullException(nameof(initialSyncLogService));
            this.filterService = filterService ?? throw new ArgumentNullException(nameof(filterService));
            this.fieldMapperToTfs = fieldMapperToTfs ?? throw new ArgumentNullException(nameof(fieldMapperToTfs));
            this.initialSynchronizationPairSync = initialSynchronizationPairSync ?? throw new ArgumentNullException(nameof(initialSynchronizationPairSync));
            this.initialSynchronizationAnalyticsService = initialSynchronizationAnalyticsService ?? throw new ArgumentNullException(nameof(initialSynchronizationAnalyticsService));
            this.analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));
            this.commentPairingService = commentPairingService ?? throw new ArgumentNullException(nameof(commentPairingService));
            this.attachmentPairingService = attachmentPairingService ?? throw new ArgumentNullException(nameof(attachmentPairingService));
            remoteLinkPairingService = remoteLinkPair ?? throw new ArgumentNullException(nameof(remoteLinkPair));
            this.issueSubsetFinder = issueSubsetFinder ?? throw new ArgumentNullException(nameof(issueSubsetFinder));
            this.synchronizationWithoutFiltersGuard = synchronizationWithoutFiltersGuard ?? throw new ArgumentNullException(nameof(synchronizationWithoutFiltersGuard));
            this.knownHierarchyLinksService = knownHierarchyLinksService ?? throw new ArgumentNullException(nameof(knownHierarchyLinksService));
        }

        /// <summary>
        /// Replaces any list stored earlier for the same Guid; it does not merge with it.
        /// </summary>
        public void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses)
        {
            initialSyncJiraReadOnlyStatuses[guid] = statuses;
        }

        /// <summary>
        /// Entry point for one step. Any status other than RunningRemovePhase or RunningCreatePhase
        /// returns without doing anything.
        /// </summary>
        public async Task JiraToTfsInitialSync(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // When the guard refuses to run without filters, the profile is marked StoppedDone
            // before any issue is fetched, which ends the initial sync instead of leaving it
            // pending.
            if (synchronizationWithoutFiltersGuard.ShouldInitialSynchronizationFromJiraBeStopped(context.SyncProfile))
            {
                Log.Warn("Stopping initial synchronization as not all filters are defined");
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }

            if (context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase)
            {
                await RemoveCounterpartsOfJiraIssuesAsync(context, cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase)
            {
                await InitialSynchronizeJiraToTfsAsync(context, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Create phase: takes one subset of issues, drops skipped and filtered ones, and
        /// synchronizes the rest in order while updating the profile's counters.
        /// </summary>
        private async Task InitialSynchronizeJiraToTfsAsync(SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug("InitialSynchronizeJiraToTfsAsync started");

            var issuesToSynchronize = await issueSubsetFinder.GetIssuesSubsetToSynchronizeAsync(context, cancellationToken).ConfigureAwait(false);
            // An empty subset is the only way this method marks the whole initial sync as finished
            // apart from the processed/total check in the loop.
            if (!issuesToSynchronize.Any())
            {
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }

            var jiraFieldsMeta = jiraService.GetCachedFieldsMetadata(context.SyncProfile, ensureFieldForMappingIncluded: null);
            // The same skip-and-filter chain is built in the remove phase, so both phases work on
            // the same kind of issue selection.
            var initialSyncIssueSkipper = new SkippedIssuesAdaptor(
                new SkipIssues(jiraService, fieldMapperToTfs));
            var filteredIssuesToSynchronize = filterService.FilterIssues(
                    context.SyncProfile,
                    jiraFieldsMeta,
                    initialSyncIssueSkipper.RemoveIssuesToSkip(issuesToSynchronize, context, cancellationToken)
                )
                .ToList();

            // Issues dropped by the skipper or the filter count as processed right away, so the
            // processed counter can still reach the total. For example, a subset of 50 issues with
            // 42 left after filtering adds 8 here.
            context.SyncProfile.InitialSyncIssuesProcessed += issuesToSynchronize.Count() - filteredIssuesToSynchronize.Count;

            Log.Debug($"Performing initial Jira -> TFS synchronization (mode = {context.SyncProfile.InitialSyncMode}, IssuesProcessed={context.SyncProfile.InitialSyncIssuesProcessed}, IssuesTotal={context.SyncProfile.InitialSyncIssuesTotal})");

            // Holds keys already handled in this call, including issues that were created or
            // paired as a side effect of an earlier issue's synchronization.
            var alreadyProcessedIssueKeys = new HashSet<string>();
            // The Where is lazy and reads the set each time the loop asks for the next issue. Keys
            // added by SyncSingleIssue therefore exclude later issues of the same subset. Issues
            // excluded this way never advance InitialSyncIssuesProcessed.
            var uniqueFilteredIssuesToSynchronize = filteredIssuesToSynchronize
                .Where(issue => !alreadyProcessedIssueKeys.Contains(issue["key"].Value<string>()));
            foreach (var issue in uniqueFilteredIssuesToSynchronize)
            {
                // Checked before each issue rather than after it. If the loop ends without
                // reaching this point, the status stays RunningCreatePhase and the next call
                // fetches another subset.
                if (context.SyncProfile.InitialSyncIssuesProcessed >= context.SyncProfile.InitialSyncIssuesTotal)
                {
                    context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                    return;
                }

                // Cancellation stops between issues and leaves the status and counters as they
                // are, so the next run resumes from the stored processed count.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Debug("Cancelling Initial Synchronization for profile '" + context.SynchronizationProfile.Name + "'");
                    return;
                }

                analytics.InitialItemSynchronizationStarted(
                    context.SyncSessionId,
                    SynchronizationDirection.JiraToTfs,
                    context.License?.LicenseId,
                    context.SyncProfile
                );

                // The issue's work runs inside the duration measurement. Failures inside
                // SyncSingleIssue's try block are caught there, so the counter below advances for
                // synced, skipped and failed issues alike.
                await FunctionalityTimingWrapper.RunItemSyncWithDurationMeasure(async () =>
                {
                    await SyncSingleIssue(issue, context, alreadyProcessedIssueKeys, cancellationToken);
                }, PerformanceEventsNames.SingleJiraToTfsItemSync);
                context.SyncProfile.InitialSyncIssuesProcessed++;
            }
        }
        
        /// <summary>
        /// Handles one issue. Read-only statuses are skipped with a log entry, while unlinked
        /// issues go to creation and linked ones go to the linked-issue path. Keys returned by
        /// either path are merged into the shared set so later issues in the loop can be excluded.
        /// </summary>
        private async Task SyncSingleIssue(JToken issue, SynchronizationContext context, ISet<string> alreadyProcessedIssueKeys, CancellationToken cancellationToken)
        {
            // These reads and the read-only lookup sit outside the try block. A missing field, or
            // a profile without read-only statuses, throws out of the whole phase instead of being
            // counted as an issue error.
            var issueKey    = issue["key"].Value<string>();
            var issueStatus = issue["fields"]["status"]["name"].Value<string>();
            var linkedWorkItemId = jiraService.GetTfsWorkItemIdFromIssue(issue, context.SyncProfile);

            Log.DebugFormat(
                "Initial synchronization: processing Jira issue {0} (linked work item id={1}, status={2})",
                issueKey,
                linkedWorkItemId,
                issueStatus
            );

            // Status names are compared exactly as stored in the list for this profile.
            if (!initialSyncJiraReadOnlyStatuses[context.SyncProfile.Guid].Contains(issueStatus))
            {
                try
                {
                    ISet<string> newElementsToIgnore;
                    // A null or empty work item id from the issue means the issue has no TFS
                    // counterpart yet.
                    if (string.IsNullOrEmpty(linkedWorkItemId))
                    {
                        newElementsToIgnore = ProcessUnlinkedIssue(context, issueKey, cancellationToken);
                    }
                    else
                    {
                        newElementsToIgnore = await ProcessLinkedIssueAsync(context, issueKey, linkedWorkItemId, cancellationToken)
                        .ConfigureAwait(false);

                    }

                    // Adds the returned keys to the caller's set, which immediately affects which
                    // issues the lazy filter in the loop yields next.
                    alreadyProcessedIssueKeys.UnionWith(newElementsToIgnore);

                    analytics.InitialItemSynchronizationSucceeded(
                        context.SyncSessionId,
                        SynchronizationDirection.JiraToTfs,
                        context.License?.LicenseId,
                        context.SyncProfile
                    );
                }
                catch (Exception e)
                {
                    // Any failure for this issue is reported, logged per issue and counted in
                    // InitialSyncIssuesErrors. The exception is not rethrown, so the loop goes on
                    // with the next issue.
                    initialSynchronizationAnalyticsService.SendSynchronizationErrorEvent(e.GetInnerException(), SynchronizationDirection.JiraToTfs);
                    initialSyncLogService.AddGenericErrorForIssue(context.SyncProfile, issueKey);

                    analytics.InitialItemSynchronizationFailed(
                        context.SyncSessionId,
                        SynchronizationDirection.JiraToTfs,
                        context.License?.LicenseId,
                        context.SyncProfile
                    );

                    context.SyncProfile.InitialSyncIssuesErrors++;
                    Log.Error(e);
                }
            }
            else
            {
                // A read-only issue is only logged as skipped. It neither counts as synchronized
                // nor adds keys to the processed set.
                var message = "Issue " + issueKey + " was skipped because status " + issueStatus +
                                " is selected as read-only in Jira.";
                initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogService.InitialSyncLogType.Skipped, message);
                Log.Info(message);
            }
        }

        /// <summary>
        /// Creates a TFS counterpart through the synchronization service. A non-null result counts
        /// as synchronized, and the first item of each created pair becomes a key to exclude. A
        /// null result returns an empty set and leaves the counter unchanged.
        /// </summary>
        private ISet<string> ProcessUnlinkedIssue(SynchronizationContext context, string issueKey, CancellationToken cancellationToken)
        {
            Log.Debug("Initial synchronization: Jira issue " + issueKey + " is unpaired -- trying to create a new TFS work item");

            List<Tuple<string, int>> synchronizationResults;
            if (synchronizationService.SynchronizeIssue(
                issueKey: issueKey,
                context: context,
                createdPairs: out synchronizationResults,
                cancellationToken: cancellationToken
            ) != null)
            {
                context.SyncProfile.InitialSyncIssuesSynchronized++;
                return new HashSet<string>(synchronizationResults.Select(pair => pair.Item1));
            }
            else
            {
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Only ResyncUpdate mode updates an already linked pair. Every other mode logs the issue
        /// as skipped and returns no keys.
        /// </summary>
        private async Task<ISet<string>> ProcessLinkedIssueAsync(SynchronizationContext context, string issueKey, string linkedWorkItemId, CancellationToken cancellationToken)
        {
            if (context.SyncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncUpdate)
            {
                return await ProcessLinkedIssueInResyncUpdateModeAsync(context, issueKey, linkedWorkItemId, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                var message = "Issue " + issueKey + " was skipped because it's already linked"                  +
                              " with TFS work item #" + linkedWorkItemId + ".";
                Log.Info(message);
                initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogService.InitialSyncLogType.Skipped, message);
                return new HashSet<string>();
            }
        }

        /// <summary>
        /// Forces a pair synchronization in the Jira-to-TFS direction, whatever the usual direction
        /// of the pair is. It always counts one synchronized issue on success.
        /// </summary>
        private async Task<ISet<string>> ProcessLinkedIssueInResyncUpdateModeAsync(SynchronizationContext context, string issueKey, string linkedWorkItemId, CancellationToken cancellationToken)
        {
            Log.Debug("Initial synchronization: Jira issue " + issueKey + " is already paired with TFS work item #" + linkedWorkItemId +
                        " and synchronization mode is ResyncUpdate -- trying to update the work item");

            var synchronizationResults = await initialSynchronizationPairSync.SynchronizePairAsync(
                issueKey: issueKey,
                workItemId: linkedWorkItemId,
                force: true,
                context: context,
                cancellationToken: cancellationToken,
                forceDirection: SynchronizationDirection.JiraToTfs
            ).ConfigureAwait(false);

            context.SyncProfile.InitialSyncIssuesSynchronized++;
            // The issue's own key is added as well, so it is excluded even when the pair results
            // do not contain it.
            var alreadyProcessedPairedIssueKeys = new HashSet<string>(synchronizationResults.Select(pair => pair.Item1));
            alreadyProcessedPairedIssueKeys.Add(issueKey);

            return alreadyProcessedPairedIssueKeys;
        }
        
        /// <summary>
        /// Remove phase: for each selected issue with a linked work item, the link is dropped on
        /// both sides and the work item is deleted when the mode asks for it. An empty subset moves
        /// the profile to the create phase.
        /// </summary>
        private async Task RemoveCounterpartsOfJiraIssuesAsync(SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug("Attempting to remove counterparts of Jira issues");

            var issuesSubset = await issueSubsetFinder.GetIssuesSubsetToSynchronizeAsync(context, cancellationToken).ConfigureAwait(false);
            if (!issuesSubset.Any())
            {
                // Resetting to zero lets the create phase count its own progress against the total
                // from the beginning.
                context.SyncProfile.InitialSyncIssuesProcessed = 0;
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.RunningCreatePhase;
                return;
            }

            var jiraFieldsMeta = jiraService.GetCachedFieldsMetadata(context.SyncProfile, ensureFieldForMappingIncluded: null);
            var initialSyncIssueSkipper = new SkippedIssuesAdaptor(
                new SkipIssues(jiraService, fieldMapperToTfs));
            var issuesToSynchronize = filterService.FilterIssues(
                    context.SyncProfile,
                    jiraFieldsMeta,
                    initialSyncIssueSkipper.RemoveIssuesToSkip(issuesSubset, context, cancellationToken)
                )
                .ToList();
            // Same accounting as in the create phase: dropped issues count as processed at once.
            context.SyncProfile.InitialSyncIssuesProcessed += issuesSubset.Count() - issuesToSynchronize.Count;
            // Only ResyncDeleteCreate deletes work items. Every other mode in this phase just
            // unlinks them.
            var shouldDeleteWorkItems = context.SyncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncDeleteCreate;
            // Builds a lookup from work item type display name to reference name, which
            // DeleteAsync needs. Dictionary.Add throws if two types share a name.
            var workItemTypesTypesReferences = await context.TfsConnector.GetWorkItemTypesSource().GetWorkItemTypes(cancellationToken).ConfigureAwait(false);
            var workItemsNameToReferenceName = new Dictionary<string, string>();
            workItemTypesTypesReferences.ForEach(itemType => workItemsNameToReferenceName.Add(itemType.Name, itemType.ReferenceName));
            Log.Debug((shouldDeleteWorkItems ? "Removing" : "Unlinking") + " counterparts for all synchronized Jira issues.");

            foreach (var issue in issuesToSynchronize)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Debug("Cancelling Initial Synchronization for profile '" + context.SynchronizationProfile.Name + "'");
                    return;
                }

                var issueKey       = issue["key"].Value<string>();
                var issueStatus    = issue["fields"]["status"]["name"].Value<string>();
                var workItemIdLink = jiraService.GetTfsWorkItemIdFromIssue(issue, context.SyncProfile);
                var tfsIssueType   = fieldMapperToTfs.GetTfsIssueType(context, jiraFieldsMeta, issue, cancellationToken);
                // A mapped type name that is missing from the lookup yields an empty reference
                // name, which is still passed on to the unlink and delete step.
                var tfsIssueTypeReferenceName = workItemsNameToReferenceName.GetValueOrDefault(tfsIssueType, string.Empty);

                // Unlinked issues and issues in a read-only status are left alone, but they still
                // advance the processed counter below.
                if (!string.IsNullOrEmpty(workItemIdLink) && !initialSyncJiraReadOnlyStatuses[context.SyncProfile.Guid].Contains(issueStatus))
                {
                    Log.Debug("Initial synchronization: Jira issue " + issueKey + " is already paired with TFS work item #" + workItemIdLink +
                              $" and synchronization mode is {context.SyncProfile.InitialSyncMode} -- " + "trying to " +
                              (shouldDeleteWorkItems ? "unlink and remove" : "unlink") +
                              " existing TFS work item and create a new TFS work item");

                    await UnlinkTfsWorkItemLinkedToJiraIssueAsync(issueKey, workItemIdLink, shouldDeleteWorkItems, context, tfsIssueTypeReferenceName, cancellationToken).ConfigureAwait(false);
                }

                context.SyncProfile.InitialSyncIssuesProcessed++;
            }
        }

        /// <summary>
        /// Detaches one Jira issue from its work item. The TFS side is unlinked first and
        /// optionally deleted, then every pairing record for the issue is removed, and finally the
        /// Jira side is unlinked and the action is logged.
        /// </summary>
        private async Task UnlinkTfsWorkItemLinkedToJiraIssueAsync(string issueKey, string linkedWorkItemId, bool shouldDeleteWorkItem, SynchronizationContext context, string workItemTypeReferenceName, CancellationToken cancellationToken)
        {
            try
            {
                // int.Parse throws FormatException for a non-numeric id. Only
                // ItemNotFoundException is caught below, so such an id stops the step before any
                // pairing is cleared.
                var id = int.Parse(linkedWorkItemId.NullableToString());
                tfsService.UnlinkWorkItem(id, context, cancellationToken);

                // Deletion happens after unlinking. If the unlink throws ItemNotFoundException,
                // the delete is skipped as well.
                if (shouldDeleteWorkItem)
                {
                    await context.TfsConnector.GetItemsSink().DeleteAsync(id, workItemTypeReferenceName, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            catch (ItemNotFoundException)
            {
                // A missing work item is tolerated so that the pairings and the Jira-side link
                // below are still cleared for this issue.
                Log.Debug(
                    "Initial synchronization: TFS work item issue " + linkedWorkItemId + " linked to Jira issue " + issueKey +
                    " not found -- processing anyway");
            }

            // Each pairing store is checked before deleting, so issues without stored pairings
            // cause no delete calls.
            if (await attachmentPairingService.CheckIfPairingPropertyExists(issueKey, context.SynchronizationProfile, cancellationToken))
            {
                await attachmentPairingService.DeletePairing(issueKey, context.SynchronizationProfile, cancellationToken).ConfigureAwait(false);
            }

            if (await commentPairingService.CheckIfPairingPropertyExists(issueKey, context.SynchronizationProfile, cancellationToken))
            {
                await commentPairingService.DeletePairing(issueKey, context.SynchronizationProfile, cancellationToken).ConfigureAwait(false);
            }

            if (await remoteLinkPairingService.CheckIfPairingPropertyExists(issueKey, context.SynchronizationProfile, cancellationToken))
            {
                await remoteLinkPairingService.DeletePairing(issueKey, context.SynchronizationProfile, cancellationToken).ConfigureAwait(false);
            }

            // Removes the hierarchy link in which this issue is the child, if one is known. Links
            // where it is the parent are not looked up here.
            var hierarchyLinkOption = knownHierarchyLinksService.GetLinkByJiraChild(issueKey, context.SynchronizationProfile);
            hierarchyLinkOption.IfSome(link => knownHierarchyLinksService.Remove(link));
            // The Jira-side link is removed last, after all TFS-side and pairing cleanup has
            // finished.
            jiraService.UnlinkIssue(issueKey, context.SyncProfile);

            // Logged as Synchronized with wording that depends on the mode, for example "TFS work
            // item #12 was removed and unlinked from Jira issue ABC-1." in delete mode.
            initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogService.InitialSyncLogType.Synchronized,
                "TFS work item #" + linkedWorkItemId + " was " + (shouldDeleteWorkItem ? "removed and unlinked" : "unlinked") +
                " from Jira issue " + issueKey + ".");
        }
    }
}
