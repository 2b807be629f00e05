/*
 * Drives synchronization profiles in ten-second cycles while holding one manual database
 * connection for the whole cycle. Each cycle loads all profiles once and makes two passes over
 * them. First, enabled profiles not in initial sync get a periodic run when they are due. Second,
 * profiles flagged for initial sync get an initial run. Both paths fix an unknown Jira project
 * type, warm the fields metadata cache, reload the profile by Guid and build a disposable context.
 * Only the periodic path checks the license and records scan dates. Errors are caught per profile
 * and per cycle, so one failing profile does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Workers;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Workers;

public class SynchronizationWorker : LongRunningWorker
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizationWorker));
    /// <summary>
    /// This is the pause after each full cycle, not a per-profile interval.
    /// </summary>
    private static readonly TimeSpan SynchronizationInterval = TimeSpan.FromSeconds(10);

    private readonly ISyncProfileService syncProfileService;
    private readonly IInitialSynchronizer initialSynchronizer;
    private readonly IPeriodicSynchronizer periodicSynchronizer;
    private readonly ILicenseService licenseService;
    private readonly ISynchronizationContextFactory synchronizationContextFactory;
    private readonly IJiraService jiraService;
    private readonly IDelay delay;

    public SynchronizationWorker(
        ISyncProfileService syncProfileService,
        IInitialSynchronizer initialSynchronizer,
        IPeriodicSynchronizer periodicSynchronizer,
        ILicenseService licenseService,
        ISynchronizationContextFactory synchronizationContextFactory,
        IJiraService jiraService,
        IDelay delay)
    {
        this.syncProfileService = syncProfileService ?? throw new ArgumentNullException(nameof(syncProfileService));
        this.initialSynchronizer = initialSynchronizer ?? throw new ArgumentNullException(nameof(initialSynchronizer));
        this.periodicSynchronizer = periodicSynchronizer ?? throw new ArgumentNullException(nameof(periodicSynchronizer));
        this.licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        this.synchronizationContextFactory = synchronizationContextFactory ?? throw new ArgumentNullException(nameof(synchronizationContextFactory));
        this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
        this.delay = delay ?? throw new ArgumentNullException(nameof(delay));
    }

    protected override async Task DoWorkAsync(CancellationToken cancellationToken)
    {
        //Always use same database connection for whole synchronization cycle to avoid locking issues
        var connection = DbConnectionPool.CreateManualConnection();
        try
        {
            await RunSyncProfilesAsync(cancellationToken).ConfigureAwait(false);
            // RunSyncProfilesAsync catches every exception, so the delay is reached even after a
            // failed cycle.
            await delay.Delay(SynchronizationInterval, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The finally block releases the connection whether the cycle completes, throws or is
            // cancelled.
            connection?.Dispose();
        }
    }

    private async Task RunSyncProfilesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Profiles are fetched once, and both filters below run over this same collection.
            var syncProfiles = syncProfileService.GetAll(cancellationToken);

            // Periodic runs for all eligible profiles finish before any initial run starts. The
            // two sets cannot overlap, because the periodic filter excludes profiles with
            // IsInitialSyncInProgress.
            foreach (var syncProfile in PickSyncProfilesForPeriodicSynchronization(syncProfiles))
            {
                Log.Debug($"Initializing periodic run for profile #{syncProfile.Guid}");
                await RunPeriodicSynchronizationAsync(syncProfile, cancellationToken).ConfigureAwait(false);
            }

            foreach (var syncProfile in PickSyncProfilesForInitialSynchronization(syncProfiles))
            {
                Log.Debug($"Initializing initial run for profile #{syncProfile.Guid}");
                await RunInitialSynchronizationAsync(syncProfile, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            Log.Warn("Error running synchronization", e);
        }
    }

    private async Task RunPeriodicSynchronizationAsync(SyncProfile syncProfile, CancellationToken cancellationToken)
    {
        // A profile whose ShouldRunAt is still in the future is skipped silently until a later
        // cycle. The comparison uses local time.
        if (syncProfile.ShouldRunAt() < DateTime.Now)
        {
            try
            {
                // The project type is resolved before metadata is fetched and before the profile
                // is reloaded, so both can see the updated type.
                if (syncProfile.JiraProjectType == JiraProjectType.Unknown)
                {
                    syncProfileService.UpdateJiraProjectType(syncProfile);
                }

                var fieldsMetadata = jiraService.GetCachedFieldsMetadata(syncProfile, null); //Fill in jira fields metadata cache
                // The context is built from what Get returns for this Guid, not from the instance
                // listed by GetAll.
                var serviceSyncProfile = syncProfileService.Get(syncProfile.Guid);

                // The using declaration disposes the context when this block ends, including after
                // a failed run.
                using var context = synchronizationContextFactory.Create(serviceSyncProfile, fieldsMetadata);
                await RunSyncProfileAsync(context, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Error running synchronization for #{syncProfile.Guid}", e);
            }
        }
    }

    /// <summary>
    /// Unlike the periodic path, this path has no due-time, license or Enabled-state check, and it
    /// does not update scan dates. Any profile flagged for initial sync is run each cycle.
    /// </summary>
    private async Task RunInitialSynchronizationAsync(SyncProfile syncProfile, CancellationToken cancellationToken)
    {
        try
        {
            if (syncProfile.JiraProjectType == JiraProjectType.Unknown)
            {
                syncProfileService.UpdateJiraProjectType(syncProfile);
            }

            var fieldsMetadata = jiraService.GetCachedFieldsMetadata(syncProfile, null); //Fill in jira fields metadata cache
            var serviceSyncProfile = syncProfileService.Get(syncProfile.Guid);

            using var context = synchronizationContextFactory.Create(serviceSyncProfile, fieldsMetadata);
            await initialSynchronizer.SynchronizeAsync(context, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"Error running initial synchronization for #{syncProfile.Guid}", e);
        }
    }

    /// <summary>
    /// Runs one periodic synchronization under a license check. It always records the attempt time,
    /// and it records the success time only when the synchronizer completes.
    /// </summary>
    private async Task RunSyncProfileAsync(SynchronizationContext context, CancellationToken cancellationToken)
    {
        Log.Info($"Profile \"{context.SyncProfile.Name}\" synchronization START");

        Log.Debug($"LastAttemptedScan date = {context.SyncProfile.LastAttemptedScan}");
        Log.Debug($"LastSuccessfulScan date = {context.SyncProfile.LastSuccessfulScan}");

        LogFiltersConfiguration(context.SyncProfile);

        // The time is captured before syncing, so the same start time is used both as the
        // attempted date and, on success, as LastSuccessfulScan.
        var attemptedScanAt = DateTime.Now;
        var wasSuccessful = false;
        try
        {
            var license = licenseService.GetLicense(context.SyncProfile);

            // A null or invalid license skips syncing and only logs a warning. wasSuccessful stays
            // false, but the attempt date is still saved.
            if (license != null && license.IsLicenseValid)
            {
                context.License = license;

                await periodicSynchronizer.SynchronizeAsync(context, cancellationToken).ConfigureAwait(false);
                wasSuccessful = true;
                // This is set only after SynchronizeAsync returns without throwing, so a partial
                // run never counts as successful.
                context.SyncProfile.LastSuccessfulScan = attemptedScanAt;
            }
            else
            {
                Log.Warn(context.SyncProfile.OnDemandJira
                    ? "Invalid license for TFS4JIRA plugin on Jira Cloud server " + context.SyncProfile.JiraUrl
                    : "Synchronizing with Jira server " + context.SyncProfile.JiraUrl + " not allowed - invalid license or expired plugin version");
            }
        }
        catch (Exception e)
        {
            switch (e)
            {
                // Filter-related exceptions are logged by message only, without a stack trace. All
                // other exceptions are logged with the full exception.
                case MissingFiltersException _:
                    Log.Warn($"Error running profile \"{context.SyncProfile.Name}\" synchronization. {e.Message}");
                    break;
                case SynchronizationWithoutFiltersStoppedException _:
                    Log.Warn($"Stopping profile \"{context.SyncProfile.Name}\" synchronization due to missing filters");
                    break;
                default:
                    Log.Warn($"Error running profile \"{context.SyncProfile.Name}\" synchronization", e);
                    break;
            }
        }
        finally
        {
            // This runs on success, failure and license rejection alike. For example, an invalid
            // license leads to UpdateLastScanDates(profile, attemptedScanAt, false).
            syncProfileService.UpdateLastScanDates(context.SyncProfile, attemptedScanAt, wasSuccessful);
            Log.Info($"Profile \"{context.SyncProfile.Name}\" synchronization END");
        }
    }

    /// <summary>
    /// Disabled profiles and profiles still in initial sync are left out.
    /// </summary>
    private IEnumerable<SyncProfile> PickSyncProfilesForPeriodicSynchronization(ICollection<SyncProfile> allSyncProfiles)
    {
        return from syncProfile in allSyncProfiles
            where syncProfile.State == SyncProfileState.Enabled && !syncProfile.IsInitialSyncInProgress
            select syncProfile;
    }

    private IEnumerable<SyncProfile> PickSyncProfilesForInitialSynchronization(ICollection<SyncProfile> allSyncProfiles)
    {
        // State is not checked here, so a profile that is not enabled but is flagged for initial
        // sync is still picked.
        return from syncProfile in allSyncProfiles
            where syncProfile.IsInitialSyncInProgress
            select syncProfile;
    }

    private void LogFiltersConfiguration(SyncProfile syncProfile)
    {
        var filters = syncProfile.SynchronizationQueryFilter;
        // The early return avoids dereferencing a profile with no filter configuration.
        if (filters == null)
        {
            Log.Debug("JQL/WIQL based filters configuration is not set");
            return;
        }

        Log.Debug(filters.JiraFilteringEnabled
            ? "JQL based filters are enabled with query: " + filters.JqlFilterText
            : "JQL based filters are disabled");

        Log.Debug(filters.AzureFilteringEnabled
            ? "WIQL based filters are enabled with query: " + filters.WiqlFilterText
            : "WIQL based filters are disabled");
    }
}
