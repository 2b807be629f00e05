/*
 * Runs one synchronization cycle per call and wraps it with analytics. It records the start time
 * from the injected clock, sends a started event carrying the profile's version data and prunes
 * the TFS identity cache for the profile's collection. It then builds a cycle for the context and
 * awaits it. The elapsed time is reported in a stopped event only when the cycle completes without
 * throwing. The service's forced-sync state is cleared in every case, including failure and
 * cancellation.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.PlatformServices;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services.Analytics;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public class PeriodicSynchronizer : IPeriodicSynchronizer
    {
        private readonly ISystemClock clock;
        private readonly IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService;
        private readonly ISingleSynchronizationCycleFactory singleSynchronizationCycleFactory;
        private readonly ISynchronizationService synchronizationService;

        /// <summary>
        /// All four dependencies are required; a null one throws ArgumentNullException before any
        /// field is set.
        /// </summary>
        public PeriodicSynchronizer (
            ISystemClock clock,
            IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService,
            ISingleSynchronizationCycleFactory singleSynchronizationCycleFactory,
            ISynchronizationService synchronizationService)
        {
            if (clock == null)
            {
                throw new ArgumentNullException(nameof(clock));
            }

            if (realtimeSynchronizationAnalyticsService == null)
            {
                throw new ArgumentNullException(nameof(realtimeSynchronizationAnalyticsService));
            }

            if (singleSynchronizationCycleFactory == null)
            {
                throw new ArgumentNullException(nameof(singleSynchronizationCycleFactory));
            }

            if (synchronizationService == null)
            {
                throw new ArgumentNullException(nameof(synchronizationService));
            }

            this.clock = clock;
            this.realtimeSynchronizationAnalyticsService = realtimeSynchronizationAnalyticsService;
            this.singleSynchronizationCycleFactory = singleSynchronizationCycleFactory;
            this.synchronizationService = synchronizationService;
        }

        public async Task SynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Read from the injected clock rather than DateTime.UtcNow, so the measured
                // duration follows that clock.
                DateTime synchronizationStartTime = clock.UtcNow.DateTime;
                realtimeSynchronizationAnalyticsService.SendSynchronizationStartedEventWithVersionsData(context.SyncProfile);
                // Pruning happens before the cycle is created, so the cycle starts with the pruned
                // cache.
                PruneCache(context.SyncProfile);
                await singleSynchronizationCycleFactory
                    .Create(context)
                    .SynchronizeAsync(context, cancellationToken).ConfigureAwait(false);
                // Example: start 10:00:00 and end 10:00:42.5 give an elapsed time of 42.5 seconds;
                // an exception skips this line and the stopped event.
                TimeSpan elapsed = clock.UtcNow.DateTime.Subtract(synchronizationStartTime);
                realtimeSynchronizationAnalyticsService.SendSynchronizationStoppedEvent(elapsed);
            }
            finally
            {
                // Runs after success, failure or cancellation alike, so a forced sync is not
                // carried into the next call.
                synchronizationService.ClearForcedSync();
            }
        }

        private static void PruneCache(Domain.Entity.SyncProfile syncProfile)
        {
            // Passes the profile's TFS collection and a one-hour span to the shared static cache's
            // prune, which decides what is dropped.
            TfsIdentityCaster.Cache.prune(syncProfile.TfsCollection, TimeSpan.FromHours(1));
        }
    }
}
