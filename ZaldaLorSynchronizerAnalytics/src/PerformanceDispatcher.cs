/*
 * Dispatcher that writes events to the PerformanceAnalytics log instead of sending them.
 * Synchronization events become comma-separated lines and item timings become readable sentences;
 * other event types are ignored. Nothing is buffered, so Flush completes immediately.
 */
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Analytics.Events;
using ZaldaLor.Synchronizer.Analytics.Events.Checkins;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class PerformanceDispatcher : IAnalyticsEventDispatcher
    {
        private readonly static ILog Log = LogManager.GetLogger("PerformanceAnalytics");

        public void Dispatch(AnalyticsEvent analyticsEvent)
        {
            if (analyticsEvent is SynchronizationEvent syncEvent)
            {
                // Line format: session id, event code, the timestamp's clock time in round-trip
                // form with no offset, then Unix milliseconds.
                Log.Info($"{syncEvent.SyncSessionId},{analyticsEvent.Type},{analyticsEvent.Timestamp.DateTime:O},{analyticsEvent.Timestamp.ToUnixTimeMilliseconds()}");
            }

            if (analyticsEvent is ItemSynchronizationTimingEvent itemSyncTiming)
            {
                Log.Info($"Sync session id: {itemSyncTiming.SyncSessionId} Item: {itemSyncTiming.IssueKeyOrWorkItemId} took {itemSyncTiming.ItemSyncDuration.TotalSeconds} seconds to synchronize");
            }
        }

        public Task Flush(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
