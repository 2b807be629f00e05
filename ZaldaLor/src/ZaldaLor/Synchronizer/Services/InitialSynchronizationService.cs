/*
 * Runs one initial-synchronization cycle per call for a sync profile and records how that cycle
 * ends. InitialSynchronizeAsync first handles any stop request left by StopInitialSync, then
 * checks the license, and only then hands the profile to the Jira-to-TFS or TFS-to-Jira service.
 * After that service returns, StartInitialSyncCycleAsync sets the profile status from the error
 * limit, completion, or the evaluation cap, saves the profile in every branch and sends one
 * analytics event for terminal states. The stop list and the per-profile cancellation sources are
 * shared with StopInitialSync, which may run on another thread, so all access to them goes through
 * _initialSyncLock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Services.Initial;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

[assembly: InternalsVisibleTo("Tests.Synchronizer.Core")]
namespace ZaldaLor.Synchronizer.Services {

    public class InitialSynchronizationService : IInitialSynchronizationService, IDisposable
    {
        #region Logger

        private static readonly ILog Log = LogManager.GetLogger(typeof(InitialSynchronizationService));

        #endregion
        private readonly ISyncProfileService profileService;
        private readonly ILicenseService licenseService;
        private readonly IInitialSynchronizationAnalyticsService initialSynchronizationAnalyticsService;
        private readonly IConfigService configService;
        private readonly ZaldaLor.Synchronizer.Services.Initial.IInitialSynchronizationJiraToTfsService initialSynchronizationJiraToTfsService;
        private readonly IInitialSynchronizationTfsToJiraService initialSynchronizationTfsToJiraService;
        /// <summary>
        /// Cap on items synchronized in the active direction under an evaluation license when the
        /// profile is not OnDemandJira; because the check uses &gt;=, reaching exactly 30 already
        /// stops the sync.
        /// </summary>
        public const int EVALUATION_LICENSE_SYNCHRONIZED_ITEMS_LIMIT = 30;

        /// <summary>
        /// List of SyncProfile guid, for which Stop Initial Synchronization was requested.
        /// Requests are checked at the beginning of each Sync cycle.
        /// </summary>
        private readonly List<String> _initialSyncProfilesToStop = new List<String>();
        /// <summary>
        /// Keyed by profile guid string; each cycle links its token to the entry for its profile,
        /// so StopInitialSync can cancel a cycle that is already running. An entry is removed only
        /// when a stop request is processed.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _initialSyncCancellationTokenSources = new Dictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Guards both the stop list and the cancellation-source dictionary, since StopInitialSync
        /// can run while a cycle is in progress.
        /// </summary>
        private readonly object _initialSyncLock = new object();
        /// <summary>
        /// Read from configuration on every cycle, with a default of 10 when the key is absent.
        /// </summary>
        private const string INITIAL_SYNC_ERROR_LIMIT_CONFIGURATION_KEY = "InitialSyncErrorLimit";

        public InitialSynchronizationService(
            ISyncProfileService profileService,
            ILicenseService licenseService,
            IInitialSynchronizationAnalyticsService initialSynchronizationAnalyticsService,
            IConfigService configService,
            IInitialSynchronizationJiraToTfsService initialSynchronizationJiraToTfsService,
            IInitialSynchronizationTfsToJiraService initialSynchronizationTfsToJiraService)
        {
            this.profileService = profileService;
            this.licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            this.initialSynchronizationAnalyticsService = initialSynchronizationAnalyticsService ?? throw new ArgumentNullException(nameof(initialSynchronizationAnalyticsService));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
            this.initialSynchronizationJiraToTfsService = initialSynchronizationJiraToTfsService ?? throw new ArgumentNullException(nameof(initialSynchronizationJiraToTfsService));
            this.initialSynchronizationTfsToJiraService = initialSynchronizationTfsToJiraService ?? throw new ArgumentNullException(nameof(initialSynchronizationTfsToJiraService));
        }

        public async Task InitialSynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken)
        {

            var direction = context.SyncProfile.InitialSyncDirection;
            var syncProfileGuidAsString = context.SyncProfile.Guid.ToString();
            bool stopRequested;
            // The flag is read under the lock but acted on outside it, so saving and sending
            // analytics never hold the lock.
            lock (_initialSyncLock)
            {
                stopRequested = _initialSyncProfilesToStop.Contains(syncProfileGuidAsString);
            }
            if (stopRequested)
            {
                Log.Debug("Attempting to stop initial sync");
                // A pending stop ends the sync here, before any license check or sync work, and
                // the guid is then dropped from the list so a later start runs normally.
                context.SyncProfile.StopInitialSync();
                lock (_initialSyncLock)
                {
                    _initialSyncProfilesToStop.Remove(syncProfileGuidAsString);
                }
                // Removing the already cancelled source keeps a later cycle for this profile from
                // linking to a token that is cancelled from the start.
                DisposeCancellationTokenSourceForProfile(syncProfileGuidAsString);
                profileService.Save(context.SyncProfile);

                Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has been stopped by user");
                initialSynchronizationAnalyticsService.SendSynchronizationStoppedEvent(
                    context.SyncProfile.GetInitialSyncDuration(),
                    direction,
                    GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

                return;
            }

            License license = licenseService.GetLicense(context.SyncProfile);
            // Stored on the context before the check because StartInitialSyncCycleAsync reads
            // context.License.IsEvaluation.
            context.License = license;
            // Only a sync already in progress is stopped for an invalid license; otherwise
            // execution continues to the cycle below.
            if (context.SyncProfile.IsInitialSyncInProgress && !license.IsLicenseValid)
            {
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedLicenseInvalid;
                Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has stopped because your license is not valid");
                profileService.Save(context.SyncProfile);

                initialSynchronizationAnalyticsService.SendSynchronizationInvalidLicenseEvent(
                    context.SyncProfile.GetInitialSyncDuration(),
                    direction,
                    GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

                return;
            }

            // The linked token is cancelled when either the caller's token or this profile's
            // source from StopInitialSync is cancelled.
            var cancellationTokenSourceForInitialSyncCycle = GetCancellationTokenForSyncCycle(cancellationToken, syncProfileGuidAsString);
            try
            {
                await StartInitialSyncCycleAsync(context, direction, cancellationTokenSourceForInitialSyncCycle.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException oce)
            {
                // Cancellation is only logged: the profile is not saved, no event is sent, and a
                // stop request stays in the list to be handled on the next call.
                Log.Warn($"Initial Synchronization for profile '{context.SyncProfile.Name}' cancelled");
                Log.Debug(oce);
            }
            finally
            {
                // Disposes only the linked source; the per-profile source stays in the dictionary
                // for StopInitialSync to reach.
                cancellationTokenSourceForInitialSyncCycle?.Dispose();
            }

        }

        private async Task StartInitialSyncCycleAsync(SynchronizationContext context, SynchronizationDirection direction, CancellationToken cancellationToken)
        {
            // For any other direction, neither service is called and both counters below evaluate
            // to 0.
            if (context.SyncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs)
            {
                Log.Debug("Cycle for initial sync from Jira to TFS");
                await initialSynchronizationJiraToTfsService.JiraToTfsInitialSync(context, cancellationToken).ConfigureAwait(false);
            }
            else if (context.SyncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira)
            {
                Log.Debug("Cycle for initial sync from TFS to Jira");
                await initialSynchronizationTfsToJiraService.TfsToJiraInitialSync(context, cancellationToken).ConfigureAwait(false);
            }

            // Only the counter for the active direction is counted, e.g. JiraToTfs with 4 issue
            // errors and 7 work-item errors gives 4 + 0.
            var issuesErrorCount =
                context.SyncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs
                    ? context.SyncProfile.InitialSyncIssuesErrors
                    : 0;
            var workItemsErrorCount =
                context.SyncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira
                    ? context.SyncProfile.InitialSyncWorkItemsErrors
                    : 0;
            var errorLimit = configService.Get(INITIAL_SYNC_ERROR_LIMIT_CONFIGURATION_KEY, 10);
            // With the default limit of 10, exactly 10 errors already marks the limit as reached.
            context.SyncProfile.InitialSyncErrorsLimitReached = (issuesErrorCount + workItemsErrorCount) >= errorLimit;
            // Taken from the profile state that the direction service left after this cycle.
            bool syncCompleted = !context.SyncProfile.IsInitialSyncInProgress;
            // The error limit is checked first, so a cycle that both finishes and hits the limit
            // is recorded as StoppedErrorsLimit.
            if (context.SyncProfile.InitialSyncErrorsLimitReached)
            {
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedErrorsLimit;
                Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has stopped because of reaching error limit : {errorLimit}");
                profileService.Save(context.SyncProfile);

                initialSynchronizationAnalyticsService.SendSynchronizationLimitReachedEvent(
                    context.SyncProfile.GetInitialSyncDuration(),
                    direction,
                    GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

            }
            else if (syncCompleted)
            {
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has ended.");
                profileService.Save(context.SyncProfile);

                initialSynchronizationAnalyticsService.SendSynchronizationSuccessEvent(
                    context.SyncProfile.GetInitialSyncDuration(),
                    direction,
                    GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));
            }
            else if (context.SyncProfile.IsInitialSyncInProgress
                     && !context.SyncProfile.OnDemandJira
                     && context.License.IsEvaluation)
            {
                var issuesSynchronized =
                    context.SyncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs
                        ? context.SyncProfile.InitialSyncIssuesSynchronized
                        : 0;
                var workItemsSynchronized =
                    context.SyncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira
                        ? context.SyncProfile.InitialSyncWorkItemsSynchronized
                        : 0;

                // For example, TfsToJira with 30 work items synchronized gives 0 + 30 >= 30 and
                // stops the sync, while 29 only saves progress.
                if (issuesSynchronized + workItemsSynchronized >= EVALUATION_LICENSE_SYNCHRONIZED_ITEMS_LIMIT)
                {
                    context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedEvaluationLimit;
                    Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has stopped because of limitation of evaluation license.");
                    profileService.Save(context.SyncProfile);

                    initialSynchronizationAnalyticsService.SendSynchronizationEvaluationLicenseLimitEvent(
                        context.SyncProfile.GetInitialSyncDuration(),
                        direction,
                        GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

                    return;
                }
                // Below the cap, the progress counters are saved and the sync continues on the
                // next call.
                profileService.Save(context.SyncProfile);
            }
            else
            {
                // Any other in-progress cycle saves its progress so the next call resumes from it.
                profileService.Save(context.SyncProfile);
            }
        }

        /// <summary>
        /// Gets the Initial Sync number of items synchronized, works for only one direction
        /// </summary>
        /// <param name="profile">Sync Profile.</param>
        /// <returns>int</returns>
        private static int GetInitialSyncNumberOfItemsSynchronized(SyncProfile profile)
        {
            int issuesSynchronized = 0;
            if (profile.InitialSyncDirection == SynchronizationDirection.JiraToTfs)
            {
                issuesSynchronized = profile.InitialSyncIssuesSynchronized;
            }
            if (profile.InitialSyncDirection == SynchronizationDirection.TfsToJira)
            {
                issuesSynchronized = profile.InitialSyncWorkItemsSynchronized;
            }

            return issuesSynchronized;
        }

        /// <summary>
        /// Repeated requests for the same guid are recorded once. Cancelling the source only
        /// interrupts a running cycle, which leaves the profile unsaved; the status changes to
        /// stopped when the next InitialSynchronizeAsync call finds the guid in the list. If no
        /// source exists yet for the guid, only the request is recorded.
        /// </summary>
        public void StopInitialSync(string guid, string profileName)
        {
            lock (_initialSyncLock)
            {
                if (!_initialSyncProfilesToStop.Contains(guid))
                {
                    _initialSyncProfilesToStop.Add(guid);
                    Log.Debug($"User requested stop of Initial Synchronization for profile '{profileName}'");
                }
                if (_initialSyncCancellationTokenSources.TryGetValue(guid, out CancellationTokenSource cts))
                {
                    Log.Debug($"Triggering cancellation token for profile '{profileName}'");
                    cts.Cancel();
                }
            }
        }

        public void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses)
        {
            // Forwarded to the Jira-to-TFS service only.
            initialSynchronizationJiraToTfsService.SetJiraReadOnlyStatuses(guid, statuses);
        }

        /// <summary>
        /// Disposes each per-profile source still held; the linked sources are created and disposed
        /// per cycle in InitialSynchronizeAsync.
        /// </summary>
        public void Dispose()
        {
            foreach (var cts in _initialSyncCancellationTokenSources)
            {
                cts.Value.Dispose();
            }
        }

        /// <summary>
        /// The caller owns the returned linked source and must dispose it. The per-profile source
        /// it links to is kept in the dictionary so StopInitialSync can cancel it.
        /// </summary>
        private CancellationTokenSource GetCancellationTokenForSyncCycle(CancellationToken cancellationToken, string profileGuidAsString)
        {
            lock (_initialSyncLock)
            {
                var cts = _initialSyncCancellationTokenSources.GetOrInsertNew(profileGuidAsString);
                var profileCancellationToken = cts.Token;
                return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, profileCancellationToken);
            }
        }

        private void DisposeCancellationTokenSourceForProfile(string guid)
        {
            lock (_initialSyncLock)
            {
                // The entry is removed before it is disposed, inside the same lock, so
                // StopInitialSync cannot cancel a source that has already been disposed.
                if (_initialSyncCancellationTokenSources.TryGetValue(guid, out CancellationTokenSource cts))
                {
                    _initialSyncCancellationTokenSources.Remove(guid);
                    cts.Dispose();
                }
            }
        }
    }
}
