/*
 * Settings for queueing and batching analytics events, settable only through the constructor or an
 * initializer inside the struct, with Default holding the values GetAnalyticsInstances uses.
 */
using System;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal struct AnalyticsEventDispatcherSettings
    {
        /// <summary>
        /// Defaults: batches of up to 200 events, sent once 50 are queued or 30 minutes pass, at
        /// most 1000 queued, a one-hour pause when a send fails with over 100 queued, and 30-second
        /// polling otherwise.
        /// </summary>
        public static AnalyticsEventDispatcherSettings Default { get; } = new AnalyticsEventDispatcherSettings
        {
            MaxBatchSize = 200,
            SendBatchThreshold = 50,
            MaxQueueSize = 1000,
            QueueSizeAlertThreshold = 100,
            TimeoutForCircuitBreaker = TimeSpan.FromHours(1),
            TimeoutWhenBatchSizeNotReached = TimeSpan.FromSeconds(30),
            MaxWaitForNextBatch = TimeSpan.FromMinutes(30)
        };

        public int MaxBatchSize { get; private set; }
        public int SendBatchThreshold { get; private set; }
        public int MaxQueueSize { get; private set; }
        public int QueueSizeAlertThreshold { get; private set; }
        public TimeSpan TimeoutForCircuitBreaker { get; private set; }
        public TimeSpan TimeoutWhenBatchSizeNotReached { get; private set; }
        public TimeSpan MaxWaitForNextBatch { get; private set; }

        /// <summary>
        /// Parameter order differs from property order, with sendBatchThreshold last. A
        /// default(AnalyticsEventDispatcherSettings) has every value zero, so MaxQueueSize 0 makes
        /// AddToQueue drop every event.
        /// </summary>
        public AnalyticsEventDispatcherSettings(int maxBatchSize, int maxQueueSize, int queueSizeAlertThreshold, TimeSpan timeoutForCircuitBreaker, TimeSpan timeoutWhenBatchSizeNotReached, TimeSpan maxWaitForNextBatch, int sendBatchThreshold)
        {
            MaxBatchSize = maxBatchSize;
            MaxQueueSize = maxQueueSize;
            QueueSizeAlertThreshold = queueSizeAlertThreshold;
            TimeoutForCircuitBreaker = timeoutForCircuitBreaker;
            TimeoutWhenBatchSizeNotReached = timeoutWhenBatchSizeNotReached;
            MaxWaitForNextBatch = maxWaitForNextBatch;
            SendBatchThreshold = sendBatchThreshold;
        }
    }
}
