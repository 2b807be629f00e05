/*
 * Builds each AnalyticsEvent kind from the same arguments IAnalytics receives. Instance info and
 * timestamp are not parameters, so an implementation has to supply them itself. It must also
 * supply the license id for the checkin and timing events, because only the sync creators take
 * one.
 */
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Events;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal interface IAnalyticsEventFactory
    {
        /// <summary>
        /// The three sync creators share one parameter list, matching the constructors of the three
        /// SynchronizationEvent subclasses, which differ only in Type.
        /// </summary>
        AnalyticsEvent CreateSynchronizationStartedEvent(int syncSessionId, SyncMode mode,
            SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo);

        AnalyticsEvent CreateSynchronizationSucceededEvent(int syncSessionId, SyncMode mode,
            SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo);

        AnalyticsEvent CreateSynchronizationFailedEvent(int syncSessionId, SyncMode mode,
            SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo);

        AnalyticsEvent CreateChangeSetDownloadedEvent(ChangeSetAssociatedData[] associatedItems,
            Guid repoId, int changesetId);

        AnalyticsEvent CreateCommitDownloadedEvent(string repoId, string commitId);

        AnalyticsEvent CreateItemSynchronizationTimingEvent(int syncSessionId,
            string issueKeyOrWorkItemId, TimeSpan itemSyncDuration);

        AnalyticsEvent CreateRestApiCallStartEvent(string methodType, string path);

        AnalyticsEvent CreateRestApiCallFinishEvent(string methodType, string path, string responseCode);

        /// <summary>
        /// Pairs with IAnalytics.AnalyticsConsentChange and is named after the
        /// "analytics_consent_set" code in EventTypes.
        /// </summary>
        AnalyticsEvent CreateAnalyticsConsentSetEvent(bool consentValue);
    }
}
