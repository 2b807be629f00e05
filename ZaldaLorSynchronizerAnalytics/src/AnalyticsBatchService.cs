/*
 * Holds analytics events in a thread-safe FIFO queue between Dispatch and sending, bounded by the
 * settings. The dispatcher enqueues through AddToQueue, polls the threshold checks to decide when
 * to send, and drains one batch at a time with PrepareBatchOfEvents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using log4net;
using ZaldaLor.Synchronizer.Analytics.Events;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class AnalyticsBatchService : IAnalyticsBatchService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AnalyticsBatchService));

        private readonly ConcurrentQueue<AnalyticsEvent> eventQueue = new ConcurrentQueue<AnalyticsEvent>();
        private readonly AnalyticsEventDispatcherSettings settings;

        public AnalyticsBatchService(AnalyticsEventDispatcherSettings settings)
        {
            this.settings = settings;
        }

        public bool IsEmpty()
        {
            return eventQueue.IsEmpty;
        }

        public bool IsBatchThresholdReached()
        {
            // With the default threshold of 50, the 50th queued event makes this true.
            return eventQueue.Count >= settings.SendBatchThreshold;
        }

        public bool IsBatchAboveAlertThreshold()
        {
            return eventQueue.Count > settings.QueueSizeAlertThreshold;
        }

        public void AddToQueue(AnalyticsEvent analyticsEvent)
        {
            // Events beyond MaxQueueSize are dropped, not queued: with the default 1000, the
            // 1001st event only produces a warning.
            if (eventQueue.Count < settings.MaxQueueSize)
            {
                eventQueue.Enqueue(analyticsEvent);
            }
            else
            {
                Log.Warn($"Analytics queue is full. Please whitelist '{AnalyticsClientSender.AnalyticsUri}' in your firewall settings, disable sending analytics or contact support");
            }
        }

        public IReadOnlyCollection<AnalyticsEvent> PrepareBatchOfEvents()
        {
            // Dequeues up to MaxBatchSize events in FIFO order and stops early when the queue
            // empties; with 250 queued and the default 200, one call returns 200 and leaves 50.
            var analyticsEventBatch = new List<AnalyticsEvent>(settings.MaxBatchSize);
            for (int eventToSend = 0; eventToSend < settings.MaxBatchSize; ++eventToSend)
            {
                if (!eventQueue.TryDequeue(out var analyticsEvent))
                {
                    break;
                }

                analyticsEventBatch.Add(analyticsEvent);
            }

            return analyticsEventBatch;
        }
    }
}
