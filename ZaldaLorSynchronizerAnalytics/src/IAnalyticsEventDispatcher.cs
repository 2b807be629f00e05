/*
 * Dispatch takes one event at a time and returns nothing, while Flush is asynchronous and
 * cancellable.
 */
using ZaldaLor.Synchronizer.Analytics.Events;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal interface IAnalyticsEventDispatcher
    {
        void Dispatch(AnalyticsEvent analyticsEvent);
        Task Flush(CancellationToken cancellationToken);
    }
}
