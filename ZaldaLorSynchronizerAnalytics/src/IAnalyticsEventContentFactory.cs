/*
 * Turns a batch of events into a single HttpContent body for an HTTP request.
 */
using ZaldaLor.Synchronizer.Analytics.Events;
using System.Collections.Generic;
using System.Net.Http;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal interface IAnalyticsEventContentFactory
    {
        HttpContent Create(IReadOnlyCollection<AnalyticsEvent> analyticsEventBatch);
    }
}
