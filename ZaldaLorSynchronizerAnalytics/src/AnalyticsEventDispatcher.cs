/*
 * Background worker that sends queued analytics events in batches. Dispatch only enqueues into the
 * batch service; each DoWorkAsync pass decides from the feature flag, the queue size and a
 * deadline whether to send, and otherwise waits. A failed send leaves the deadline in the past
 * and, when more than the alert threshold of events remain, pauses the worker for the
 * circuit-breaker timeout. Flush sends one batch at once without the feature check. Both paths go
 * through SendAnalytics and share sendTimeWhenBatchNotReached and lastEventSendSucceeded.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Analytics.Events;
using ZaldaLor.Synchronizer.Common;
using ZaldaLor.Synchronizer.Common.Feature;
using ZaldaLor.Synchronizer.Common.Workers;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class AnalyticsEventDispatcher: LongRunningWorker, IAnalyticsEventDispatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AnalyticsEventDispatcher));

        private readonly IAnalyticsClientSender analyticsClientSender;
        private readonly IDelay delay;
        private readonly AnalyticsEventDispatcherSettings settings;
        private readonly System.Reactive.PlatformServices.ISystemClock clock;
        private readonly FeatureManager analyticsFeatureManager;
        private readonly IAnalyticsBatchService analyticsBatchService;
        
        /// <summary>
        /// Deadline after which a batch is sent even if SendBatchThreshold has not been reached;
        /// moved forward only after a successful send.
        /// </summary>
        private DateTimeOffset sendTimeWhenBatchNotReached;
        /// <summary>
        /// Starts true so the circuit breaker cannot trip before the first send attempt.
        /// </summary>
        private bool lastEventSendSucceeded = true;

        public AnalyticsEventDispatcher(IAnalyticsClientSender analyticsClientSender,
                                        IDelay delay,
                                        AnalyticsEventDispatcherSettings settings,
                                        System.Reactive.PlatformServices.ISystemClock clock,
                                        FeatureManager analyticsFeatureManager,
                                        IAnalyticsBatchService analyticsBatchService)
        {
            this.analyticsClientSender = analyticsClientSender;
            this.delay = delay;
            this.settings = settings;
            this.clock = clock;
            this.analyticsFeatureManager = analyticsFeatureManager;
            this.analyticsBatchService = analyticsBatchService;
            // With the default 30-minute wait, a small queue is first sent about 30 minutes after
            // construction unless it reaches the batch threshold sooner.
            sendTimeWhenBatchNotReached = clock.UtcNow.Add(settings.MaxWaitForNextBatch);
        }
        
        public void Dispatch(AnalyticsEvent analyticsEvent)
        {
            analyticsBatchService.AddToQueue(analyticsEvent);
        }

        /// <summary>
        /// Sends at most one batch of up to MaxBatchSize events and does not consult the feature
        /// manager, so it also sends while analytics is off.
        /// </summary>
        public Task Flush(CancellationToken cancellationToken)
        {
            return SendAnalytics(cancellationToken);
        }

        protected override async Task DoWorkAsync(CancellationToken cancellationToken)
        {
            if (ShouldSendBatch())
            {
                await SendAnalytics(cancellationToken);
                // Trips only when the send just failed and more than QueueSizeAlertThreshold
                // events remain; with defaults, a failure with 101 events still queued pauses the
                // worker for one hour.
                if (SendingSuspendedDueToErrors())
                {
                    Log.Warn($"There is a problem sending analytics from the Synchronizer. Please whitelist '{AnalyticsClientSender.AnalyticsUri}' in your firewall settings or disable sending analytics.");
                    await delay.Delay(settings.TimeoutForCircuitBreaker, cancellationToken);
                }
            }
            else
            {
                // Nothing to send yet, so wait before checking again: 30 seconds with defaults.
                await delay.Delay(settings.TimeoutWhenBatchSizeNotReached, cancellationToken);
            }
        }

        private bool ShouldSendBatch()
        {
            return analyticsFeatureManager.IsEnabled && (analyticsBatchService.IsBatchThresholdReached() || WaitTimeForBatchReached());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool WaitTimeForBatchReached()
        {
            return clock.UtcNow >= sendTimeWhenBatchNotReached;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool SendingSuspendedDueToErrors()
        {
            return !lastEventSendSucceeded && analyticsBatchService.IsBatchAboveAlertThreshold();
        }

        private async Task SendAnalytics(CancellationToken cancellationToken)
        {
            if (!analyticsBatchService.IsEmpty())
            {
                // Events are dequeued before sending, so the events of a failed batch are not put
                // back in the queue.
                lastEventSendSucceeded = await TryToSendEvents(cancellationToken);
                // Only a success pushes the deadline forward; after a failure the deadline stays
                // past, so ShouldSendBatch keeps returning true on later passes.
                MarkSuccessfulBatch();
            }
        }

        private async Task<bool> TryToSendEvents(CancellationToken cancellationToken)
        {
            var analyticsEventBatch = analyticsBatchService.PrepareBatchOfEvents();
            try
            {
                return await analyticsClientSender.TrySendAnalyticsToTankAsync(analyticsEventBatch, cancellationToken);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void MarkSuccessfulBatch()
        {
            if (lastEventSendSucceeded)
            {
                sendTimeWhenBatchNotReached = clock.UtcNow.Add(settings.MaxWaitForNextBatch);
            }
        }
    }
}
