/*
 * Sends one batch of events asynchronously; the Task<bool> result reports whether the attempt
 * succeeded.
 */
using ZaldaLor.Synchronizer.Analytics.Events;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal interface IAnalyticsClientSender
    {
        Task<bool> TrySendAnalyticsToTankAsync(IReadOnlyCollection<AnalyticsEvent> analyticsEventBatch, CancellationToken cancellationToken);
    }
}
