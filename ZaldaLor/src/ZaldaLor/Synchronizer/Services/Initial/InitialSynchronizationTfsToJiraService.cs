/*
 * Runs one step of the TFS-to-Jira initial synchronization for a profile, and the profile's
 * InitialSyncStatus decides which phase runs. In the remove phase it takes the next work-item
 * subset and unlinks the Jira counterparts of those items; in ResyncDeleteCreate mode it also
 * deletes them. Once that phase gets an empty subset it resets the processed counter and switches
 * to the create phase. The create phase creates Jira issues for unpaired items, or updates or
 * skips paired ones, until the subset is empty or the processed count reaches the total. Both
 * phases filter the subset first, and all progress lives in counters on the SyncProfile, which is
 * mutated in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Attachments;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Services.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Initial;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;
using static ZaldaLor.Synchronizer.Services.InitialSyncLogService;
using Task = System.Threading.Tasks.Task;
using ZaldaLor.Synchronizer.Utils;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Analytics;
using static ListExtensions;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    /// <summary>
    /// Keeps no state of its own between calls; everything that carries over from one call to the
    /// next is read from and written to context.SyncProfile.
    /// </summary>
    public class InitialSynchronizationTfsToJiraService : IInitialSynchronizationTfsToJiraService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InitialSynchronizationTfsToJiraService));
        private readonly IPairingService<AttachmentPair, long,long> attachmentPairingService;
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;
        private readonly IJiraService jiraService;
        private readonly ITfsService tfsService;
        private readonly ISynchronizationService synchronizationService;
        private readonly IInitialSyncLogService initialSyncLogService;
        private readonly IFilterService filterService;
        private readonly FieldMapperToJira fieldMapperToJira;
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster;
        private readonly InitialSynchronizationPairSynchronizer initialSynchronizationPairSync;
        private readonly IInitialSynchronizationAnalyticsService initialSynchronizationAnalyticsService;
        private readonly IAnalytics analytics;
        private readonly IInitialTfsItemSubsetFinder itemSubsetFinder;
        private readonly SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard;
        private readonly KnownHierarchyLinksService knownHierarchyLinksService;

        /// <summary>
        /// Every dependency is required and a null one throws ArgumentNullException; the
        /// remote-link pairing service arrives as remoteLinkPair, and that is the name reported.
        /// </summary>
        public InitialSynchronizationTfsToJiraService(IJiraService jiraService, ITfsService tfsService,
            ISynchronizationService synchronizationService,
            IInitialSyncLogService initialSyncLogService,
            IFilterService filterService,
            FieldMapperToJira fieldMapperToJira, TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster,
            InitialSynchronizationPairSynchronizer initialSynchronizationPairSync,
            IInitialSynchronizationAnalyticsService initialSynchronizationAnalyticsService,
            IAnalytics analytics,
            IPairingService<AttachmentPair,long,long> attachmentPairingService,
            IPairingService<RemoteLinkPair, string, string> remoteLinkPair,
            IInitialTfsItemSubsetFinder itemSubsetFinder,
            SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard,
            KnownHierarchyLinksService knownHierarchyLinksService)
        {
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.tfsService = tfsService ?? throw new ArgumentNullException(nameof(tfsService));
            this.synchronizationService = synchronizationService ?? throw new ArgumentNullException(nameof(synchronizationService));
            this.initialSyncLogService = initialSyncLogService ?? throw new ArgumentNullException(nameof(initialSyncLogService));
            this.filterService = filterService ?? throw new ArgumentNullException(nameof(filterService));
            this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
            this.tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster ?? throw new ArgumentNullException(nameof(tfsSynchronizedIssueCaster));
            this.initialSynchronizationPairSync = initialSynchronizationPairSync ?? throw new ArgumentNullException(nameof(initialSynchronizationPairSync));
            this.initialSynchronizationAnalyticsService = initialSynchronizationAnalyticsService ?? throw new ArgumentNullException(nameof(initialSynchronizationAnalyticsService));
            this.analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));
            this.attachmentPairingService = attachmentPairingService ?? throw new ArgumentNullException(nameof(attachmentPairingService));
            this.remoteLinkPairingService = remoteLinkPair ?? throw new ArgumentNullException(nameof(remoteLinkPair));
            this.itemSubsetFinder = itemSubsetFinder ?? throw new ArgumentNullException(nameof(itemSubsetFinder));
            this.synchronizationWithoutFiltersGuard = synchronizationWithoutFiltersGuard ?? throw new ArgumentNullException(nameof(synchronizationWithoutFiltersGuard));
            this.knownHierarchyLinksService = knownHierarchyLinksService ?? throw new ArgumentNullException(nameof(knownHierarchyLinksService));
        }

        /// <summary>
        /// Does nothing when the status is neither RunningRemovePhase nor RunningCreatePhase, so a
        /// profile that is StoppedDone is left untouched.
        /// </summary>
        public async Task TfsToJiraInitialSync(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            // The guard runs before the phase dispatch, so when it fires neither phase runs and
            // the status goes straight to StoppedDone.
            if (synchronizationWithoutFiltersGuard.ShouldInitialSynchronizationFromTfsBeStopped(context.SyncProfile))
            {
                Log.Warn("Stopping initial synchronization as not required filters are defined");
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }

            if (context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase)
            {
                await RemoveCounterpartsOfTfsWorkItemsAsync(context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase)
            {
                await InitialSynchronizeTfsToJiraAsync(context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Works through one subset; for each filtered item that carries a Jira key it calls
        /// UnlinkJiraIssueLinkedToTfsWorkItem, and every filtered item advances the processed
        /// counter.
        /// </summary>
        private async Task RemoveCounterpartsOfTfsWorkItemsAsync(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug("Attempting to remove counterparts of TFS items");
            var workItemsSubset = await itemSubsetFinder.GetItemsSubsetToSynchronizeAsync(context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // An empty subset ends the remove phase: the counter goes back to 0 so that the create
            // phase counts its own items from the start.
            if (!workItemsSubset.Any())
            {
                context.SyncProfile.InitialSyncWorkItemsProcessed = 0;
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.RunningCreatePhase;
                return;
            }
            // Only ResyncDeleteCreate deletes Jira issues; any other mode reaching this phase only
            // unlinks them.
            bool shouldDeleteIssues = context.SyncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncDeleteCreate;
            List<IItem> filteredSubset = FilterWorkItemsToProcess(context, workItemsSubset, cancellationToken).ToList();
            // Items dropped by the filters still count as processed: for example, a subset of 10
            // with 7 items left after filtering adds 3 here.
            context.SyncProfile.InitialSyncWorkItemsProcessed += workItemsSubset.Count - filteredSubset.Count;
            Log.Debug((shouldDeleteIssues ? "Removing" : "Unlinking") + " counterparts for all synchronized TFS work items.");
            foreach (IItem item in filteredSubset)
            {
                // Returning on cancellation leaves the status at RunningRemovePhase, so the next
                // call runs this phase again.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Debug("Cancelling Initial Synchronization for profile '" + context.SynchronizationProfile.Name + "'");
                    return;
                }

                // An item without a Jira key has nothing to unlink, but it is still counted below.
                Option<string> linkSearchOption = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(item, context.SyncProfile);
                if (linkSearchOption.IsSome)
                {
                    Log.Debug($"Initial synchronization: TFS work item #{item.Id} is already paired with Jira issue {linkSearchOption}"
                              + $" and synchronization mode is {context.SyncProfile.InitialSyncMode} -- "
                              + "trying to " + (shouldDeleteIssues ? "unlink and remove" : "unlink") + " exsting Jira issue");
                    await UnlinkJiraIssueLinkedToTfsWorkItem(item.Id, linkSearchOption.ValueUnsafe(), shouldDeleteIssues,context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                context.SyncProfile.InitialSyncWorkItemsProcessed++;
            }
        }

        /// <summary>
        /// Applies the filters in a fixed order: first the service's skip list, then the profile
        /// filters, then the subtask filter, which is built fresh for each call from the current
        /// profile.
        /// </summary>
        private IEnumerable<IItem> FilterWorkItemsToProcess(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, IEnumerable<IItem> workitemsSubset, CancellationToken cancellationToken)
        {
            var tfsSubtaskFilter = new TfsSubtaskFilter(synchronizationService, context.SyncProfile, fieldMapperToJira);
            return filterService.FilterWorkItems(context.SyncProfile, synchronizationService.RemoveWorkitemsToSkip(workitemsSubset, context, cancellationToken))
                .Filter(workItem => tfsSubtaskFilter.ShouldKeep(workItem, context, cancellationToken));
        }

        /// <summary>
        /// Unlinks the Jira issue first, then removes its attachment and remote-link pairings, then
        /// the known hierarchy link of the TFS child, then deletes the issue if asked, and logs the
        /// result. A not-found error or a WebException is logged and swallowed, so the TFS work
        /// item is still unlinked at the end. Any other exception skips the TFS unlink and
        /// propagates, which ends the remove pass.
        /// </summary>
        private async Task UnlinkJiraIssueLinkedToTfsWorkItem(int workItemId, string linkedIssueKey, bool shouldDeleteIssue, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                jiraService.UnlinkIssue(linkedIssueKey, context.SyncProfile);
                ////unlink pairings
                if (await attachmentPairingService.CheckIfPairingPropertyExists(linkedIssueKey, context.SynchronizationProfile, cancellationToken))
                {
                    await attachmentPairingService.DeletePairing(linkedIssueKey, context.SynchronizationProfile, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                if (await remoteLinkPairingService.CheckIfPairingPropertyExists(linkedIssueKey, context.SynchronizationProfile, cancellationToken))
                {
                    await remoteLinkPairingService.DeletePairing(linkedIssueKey, context.SynchronizationProfile, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                // remove known hierarchy link
                var knowHierarchyLink = knownHierarchyLinksService.GetLinkByTfsChild(workItemId, context.SynchronizationProfile);
                knowHierarchyLink.IfSome(link => { knownHierarchyLinksService.Remove(link); });

                // Deletion comes after the pairing cleanup, so if the delete fails the pairings
                // are already gone.
                if (shouldDeleteIssue)
                {
                    jiraService.DeleteIssue(linkedIssueKey, context.SyncProfile);
                }
                initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogType.Synchronized, $"Jira issue {linkedIssueKey} was {(shouldDeleteIssue ? "removed and unlinked" : "unlinked")} from TFS work item #{workItemId}.");
            }
            catch (HttpRequestException ex) when (ex.FailedWithStatus(HttpStatusCode.NotFound))
            {
                // just process
                Log.Warn($"Could not find issue {linkedIssueKey}. Work item #{workItemId} was unlinked.");
                initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogType.Synchronized, $"Could not find issue {linkedIssueKey}. Work item #{workItemId} was unlinked.");
            }
            catch (HttpNotFoundException)
            {
                Log.Debug($"Initial synchronization: Jira issue {linkedIssueKey} linked to TFS work item {workItemId} not found -- processing anyway");
            }
            catch (WebException webException)
            {
                Log.Debug($"Initial synchronization: Error while removing Jira issue {linkedIssueKey} linked to TFS work item {workItemId}: {webException.Message} -- processing anyway");
            }
            // Runs after both a successful Jira cleanup and any of the caught errors above.
            tfsService.UnlinkWorkItem(workItemId, context, cancellationToken);
        }

        /// <summary>
        /// Processes one subset in the create phase; each item is created, updated or skipped, and
        /// the ids it touched are collected so that work items synchronized as a side effect of an
        /// earlier item are not processed a second time.
        /// </summary>
        private async Task InitialSynchronizeTfsToJiraAsync(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug("InitialSynchronizeTfsToJiraAsync started");
            var workitemsSubset = await itemSubsetFinder.GetItemsSubsetToSynchronizeAsync(context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            // An empty subset ends the whole initial synchronization.
            if (!workitemsSubset.Any())
            {
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }
            List<IItem> filteredSubset = FilterWorkItemsToProcess(context, workitemsSubset, cancellationToken).ToList();
            // As in the remove phase, items removed by the filters count as processed right away.
            context.SyncProfile.InitialSyncWorkItemsProcessed += workitemsSubset.Count - filteredSubset.Count;

            Log.Debug("Performing initial TFS -> Jira synchronization (mode = " + context.SyncProfile.InitialSyncMode + ")");
            // Holds the ids synchronized during this call, including related work items returned
            // by the synchronization calls, so that later entries with those ids are skipped.
            var alreadyProcessedWorkItemIds = new System.Collections.Generic.HashSet<int>();
            foreach (IItem workItem in filteredSubset)
            {
                // Checked before each item, so the loop stops with StoppedDone as soon as the
                // processed count reaches the total, even partway through the subset.
                if (context.SyncProfile.InitialSyncWorkItemsProcessed >= context.SyncProfile.InitialSyncWorkItemsTotal)
                {
                    context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                    return;
                }
                // Returns without changing the status, so the create phase resumes on the next
                // call.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Debug("Cancelling Initial Synchronization for profile '" + context.SynchronizationProfile.Name + "'");
                    return;
                }   
                // The continue skips the increment at the end of the loop, so a skipped item does
                // not advance InitialSyncWorkItemsProcessed.
                if (alreadyProcessedWorkItemIds.Contains(workItem.Id))
                {
                    Log.Debug($"Skipping WorkItem {workItem.Id} because it is already synchronized.");
                    continue;
                }
                analytics.InitialItemSynchronizationStarted(context.SyncSessionId, SynchronizationDirection.TfsToJira, context.License?.LicenseId, context.SyncProfile);
                var syncStartDate = DateTime.Now;
                int workItemId = workItem.Id;
                // An item with no Jira key takes the create path; an item with a key takes the
                // linked path, which depends on the sync mode.
                Option<string> linkSearchOption = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile);
                Log.Debug($"Initial synchronization: processing TFS work item #{workItemId} (linked work issue key={linkSearchOption})");
                try
                {
                    ISet<int> finallyProcessedWorkItemIds;
                    if (linkSearchOption.IsNone)
                    {
                        finallyProcessedWorkItemIds = ProcessUnlinkedWorkItem(context, workItemId, cancellationToken);
                    }
                    else
                    {
                        finallyProcessedWorkItemIds = await ProcessLinkedWorkItemAsync(context, workItemId, linkSearchOption.ValueUnsafe(), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    }
                    // Adds every id the chosen path reported, which can include ids other than
                    // this item's.
                    alreadyProcessedWorkItemIds.UnionWith(finallyProcessedWorkItemIds);
                    var syncEndDate = DateTime.Now;
                    TimeSpan syncTimeSpan = syncEndDate.Subtract(syncStartDate);
                    analytics.InitialItemSynchronizationSucceeded(context.SyncSessionId, SynchronizationDirection.TfsToJira, context.License?.LicenseId, context.SyncProfile);
                    analytics.ItemSynchronizationTiming(context.SyncSessionId, workItemId.ToString(), syncTimeSpan);

                }
                catch (Exception e)
                {
                    initialSynchronizationAnalyticsService.SendSynchronizationErrorEvent(e.GetInnerException(), SynchronizationDirection.TfsToJira);
                    initialSyncLogService.AddGenericErrorForWorkItem(context.SyncProfile, workItemId.ToString(CultureInfo.InvariantCulture));
                    analytics.InitialItemSynchronizationFailed(context.SyncSessionId, SynchronizationDirection.TfsToJira, context.License?.LicenseId, context.SyncProfile);
                    context.SyncProfile.InitialSyncWorkItemsErrors++;
                    Log.Error(e);
                }
                // Reached both after success and after a caught failure, so failed items also
                // count as processed.
                context.SyncProfile.InitialSyncWorkItemsProcessed++;
            }
        }

        /// <summary>
        /// Creates the counterpart through the synchronization service, which reports the elements
        /// it synchronized through the out list. The returned set holds the Item2 of each tuple, so
        /// this item's own id is included only if that list contains it.
        /// </summary>
        private ISet<int> ProcessUnlinkedWorkItem(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, int workItemId, CancellationToken cancellationToken)
        {
            Log.Debug($"Initial synchronization: TFS work item {workItemId} is unpaired -- trying to create a new Jira issue");
            synchronizationService.SynchronizeWorkItem(workItemId.ToString(System.Globalization.CultureInfo.InvariantCulture), context, out List<Tuple<string, int>> synchronizedElementsTuples, cancellationToken);
            context.SyncProfile.InitialSyncWorkItemsSynchronized++;
            return new System.Collections.Generic.HashSet<int>(synchronizedElementsTuples.Select(pair => pair.Item2));
        }

        /// <summary>
        /// In ResyncUpdate mode a paired item is updated; in any other mode it is logged as skipped
        /// and an empty set is returned, so nothing is marked as already processed.
        /// </summary>
        private async Task<ISet<int>> ProcessLinkedWorkItemAsync(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, int workItemId, string linkedIssueKey, CancellationToken cancellationToken)
        {
            if (context.SyncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncUpdate)
            {
                return await ProcessLinkedWorkItemInResyncUpdateModeAsync(context, workItemId, linkedIssueKey, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            var logComment = $"Work item #{workItemId} was skipped because it's already linked with Jira issue {linkedIssueKey}.";
            Log.Info(logComment);
            initialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogType.Skipped,logComment);
            return new System.Collections.Generic.HashSet<int>();
        }

        /// <summary>
        /// Forces a pair synchronization in the TFS-to-Jira direction. The returned set is the
        /// Item2 of each synchronized tuple plus this work item's id; for example, tuples with
        /// Item2 values 5 and 7 for work item 5 give {5, 7}.
        /// </summary>
        private async Task<ISet<int>> ProcessLinkedWorkItemInResyncUpdateModeAsync(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, int workItemId, string linkedIssueKey, CancellationToken cancellationToken)
        {
            Log.Debug($"Initial synchronization: TFS work item #{workItemId} is already paired with Jira issue {linkedIssueKey} and synchronization mode is ResyncUpdate"
                + " -- trying to update the issue");
            string stringWorkItemId = workItemId.ToString(CultureInfo.InvariantCulture);
            IEnumerable<Tuple<string, int>> synchronized = await initialSynchronizationPairSync.SynchronizePairAsync(linkedIssueKey, stringWorkItemId, force: true, context,
                    cancellationToken, SynchronizationDirection.TfsToJira)
                .ConfigureAwait(continueOnCapturedContext: false);
            context.SyncProfile.InitialSyncWorkItemsSynchronized++;

            return new System.Collections.Generic.HashSet<int>(synchronized.Select(pair => pair.Item2)) { workItemId };
        }
    }
}
