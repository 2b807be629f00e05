/*
 * Writes a batch of events as one string and reports its MediaType, for use as the content type of
 * the HTTP body.
 */
using ZaldaLor.Synchronizer.Analytics.Events;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal interface IAnalyticsEventSerializer
    {
        string MediaType { get; }

        string Serialize<TAnalyticsEvent>(IReadOnlyCollection<TAnalyticsEvent> analyticsEventBatch)
            where TAnalyticsEvent : AnalyticsEvent;
    }
}
