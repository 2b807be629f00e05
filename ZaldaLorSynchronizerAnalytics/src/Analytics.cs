/*
 * Turns synchronizer activity into analytics events and hands them to dispatchers. Each public
 * method asks the event factory for an event and routes it. Most go through the private Dispatch,
 * which forwards to the main dispatcher only while featureToken is enabled; item timings go to the
 * performance dispatcher under a second token; consent changes go to the main dispatcher with no
 * gate. Flush drains both dispatchers in turn. No state is kept here besides the injected
 * collaborators, so all queueing and sending state lives in the dispatchers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Events;
using ZaldaLor.Synchronizer.Analytics.Models;
using ZaldaLor.Synchronizer.Common.Feature;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class Analytics : IAnalytics
    {
        private readonly IAnalyticsEventFactory factory;
        private readonly IAnalyticsEventDispatcher dispatcher;
        /// <summary>
        /// Kept separate from dispatcher; in GetAnalyticsInstances it is either the same
        /// PerformanceDispatcher as dispatcher (performance-test mode) or a second
        /// PerformanceDispatcher that only logs.
        /// </summary>
        private readonly IAnalyticsEventDispatcher performanceDispatcher;
        /// <summary>
        /// Read on each Dispatch call; when it reports disabled, the event has already been built
        /// by the factory and is simply discarded.
        /// </summary>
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
        /// Awaits the main dispatcher before the performance dispatcher, so a cancellation or
        /// exception in the first leaves the second unflushed.
        /// </summary>
        public async Task Flush(CancellationToken cancellationToken, bool forceFlush = false)
        {
            await dispatcher.Flush(cancellationToken);
            await performanceDispatcher.Flush(cancellationToken);
        }
        
        public void SynchronizationStarted(int syncSessionId, SyncMode mode, SyncDirection direction,
            string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
        {
            Dispatch(factory.CreateSynchronizationStartedEvent(syncSessionId, mode, direction, licenseId, profileAnalyticsInfo));
        }

        public void SynchronizationSucceeded(int syncSessionId, SyncMode mode, SyncDirection direction,
            string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
        {
            Dispatch(factory.CreateSynchronizationSucceededEvent(syncSessionId, mode, direction, licenseId, profileAnalyticsInfo));
        }

        public void SynchronizationFailed(int syncSessionId, SyncMode mode, SyncDirection direction,
            string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
        {
            Dispatch(factory.CreateSynchronizationFailedEvent(syncSessionId, mode, direction, licenseId, profileAnalyticsInfo));
        }

        public void ChangeSetDownloaded(ChangeSetAssociatedData[] associatedItems, Guid repoId, int changesetId)
        {
            Dispatch(factory.CreateChangeSetDownloadedEvent(associatedItems, repoId, changesetId));
        }

        public void CommitDownloaded(string repoId, string commitId)
        {
            Dispatch(factory.CreateCommitDownloadedEvent(repoId, commitId));
        }

        /// <summary>
        /// Timings go to the performance dispatcher, and only while performance metrics are on.
        /// </summary>
        public void ItemSynchronizationTiming(int syncSessionId, string issueKeyOrWorkItemId, TimeSpan syncDuration)
        {
            if (performanceMetricsToken.IsEnabled)
            {
                performanceDispatcher.Dispatch(factory.CreateItemSynchronizationTimingEvent(syncSessionId, issueKeyOrWorkItemId, syncDuration));
            }
        }

        public void RestApiCallStarted(string methodType, string path)
        {
            Dispatch(factory.CreateRestApiCallStartEvent(methodType, path));
        }

        public void RestApiCallFinished(string methodType, string path, int responseCode)
        {
            // The status code is passed on as text, e.g. 404 becomes "404".
            Dispatch(factory.CreateRestApiCallFinishEvent(methodType, path, responseCode.ToString()));
        }

        /// <summary>
        /// Callers create the event before this check, so the factory's clock read and
        /// instance-info refresh happen even when the feature is off.
        /// </summary>
        private void Dispatch(AnalyticsEvent analyticsEvent)
        {
            if (featureToken.IsEnabled)
            {
                dispatcher.Dispatch(analyticsEvent);
            }
        }

        /// <summary>
        /// Skips the featureToken gate, so a consent change is queued even while featureToken is
        /// disabled; whether it is then sent depends on the dispatcher's own feature check or a
        /// Flush.
        /// </summary>
        public void AnalyticsConsentChange(bool consentValue)
        {
            var analyticsEvent = factory.CreateAnalyticsConsentSetEvent(consentValue);
            dispatcher.Dispatch(analyticsEvent);
        }
    }
}
