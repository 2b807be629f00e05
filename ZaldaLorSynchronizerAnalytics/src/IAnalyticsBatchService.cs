/*
 * Holds queued events, answers whether the queue is empty or has passed its send threshold or its
 * alert threshold, and returns a batch to send.
 */
using ZaldaLor.Synchronizer.Analytics.Events;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal interface IAnalyticsBatchService
    {
        void AddToQueue(AnalyticsEvent analyticsEvent);

        bool IsEmpty();

        bool IsBatchThresholdReached();

        bool IsBatchAboveAlertThreshold();

        IReadOnlyCollection<AnalyticsEvent> PrepareBatchOfEvents();
    }
}
