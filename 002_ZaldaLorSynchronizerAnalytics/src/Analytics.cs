using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Feature;

namespace ZaldaLor.Synchronizer.Analytics
{
    /// <summary>
    /// Entry point for usage analytics: builds events through the factory and hands them to the
    /// regular dispatcher, with a second dispatcher kept for performance timings.
    /// </summary>
    internal class Analytics : IAnalytics
    {
        private readonly IAnalyticsEventFactory factory;
        private readonly IAnalyticsEventDispatcher dispatcher;
        private readonly IAnalyticsEventDispatcher performanceDispatcher;
        private readonly FeatureToken featureToken;
        private readonly FeatureToken performanceMetricsToken;

        public Analytics(IAnalyticsEventFactory factory,
                         IAnalyticsEventDispatcher dispatcher,
                         IAnalyticsEventDispatcher performanceDispatcher,
                         FeatureToken featureToken,
                         FeatureToken performanceMetricsToken)
        {
            this.factory = factory;
            this.dispatcher = dispatcher;
            this.performanceDispatcher = performanceDispatcher;
            this.featureToken = featureToken;
            this.performanceMetricsToken = performanceMetricsToken;
        }

        /// <summary>
        /// Flushes the regular dispatcher first, then the performance one; forceFlush is not read
        /// here.
        /// </summary>
        public async Task Flush(CancellationToken cancellationToken, bool forceFlush = false)
        {
            await dispatcher.Flush(cancellationToken);
            await performanceDispatcher.Flush(cancellationToken);
        }
        
        public void AnalyticsConsentChange(bool consentValue)
        {
            // Consent events always go to the regular dispatcher, so they are queued even while
            // sending is switched off.
            var analyticsEvent = factory.CreateAnalyticsConsentSetEvent(consentValue);
            dispatcher.Dispatch(analyticsEvent);
        }
    }
}
