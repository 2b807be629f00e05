/*
 * Creates each analytics event type stamped with the current UTC time and the synchronizer's
 * instance info. The instance info comes from the provider and is cached for up to ten seconds;
 * every Create method first calls RefreshInstanceInfo, so events carry info no older than that.
 * One clock drives both timestamps and cache aging, so a test clock controls both. Events with no
 * licence context get an empty licence id.
 */
using System;
using System.Reactive.PlatformServices;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Events;
using ZaldaLor.Synchronizer.Analytics.Events.Checkins;
using ZaldaLor.Synchronizer.Analytics.Events.RestApi;
using ZaldaLor.Synchronizer.Analytics.Models;

namespace ZaldaLor.Synchronizer.Analytics
{
    internal class AnalyticsEventFactory: IAnalyticsEventFactory
    {
        /// <summary>
        /// Age beyond which the cached instance info is fetched again; the comparison is strictly
        /// greater, so info exactly 10 seconds old is reused.
        /// </summary>
        private static readonly TimeSpan InstanceInfoMaxAge = TimeSpan.FromSeconds(10);
        private readonly IInstanceInfoProvider instanceInfoProvider;
        private readonly ISystemClock clock;

        /// <summary>
        /// instanceInfo and instanceInfoBirthDate together form the cache and are always updated
        /// together.
        /// </summary>
        private InstanceInfo instanceInfo;
        /// <summary>
        /// Starts at default(DateTimeOffset), far in the past, so the first refresh always fetches.
        /// </summary>
        private DateTimeOffset instanceInfoBirthDate;

        public AnalyticsEventFactory(IInstanceInfoProvider instanceInfoProvider, ISystemClock clock)
        {
            this.instanceInfoProvider = instanceInfoProvider;
            this.clock = clock;
            // Fills the cache at construction, so instanceInfo is set before any event is created
            // and a provider failure surfaces here.
            RefreshInstanceInfo();
        }

        public AnalyticsEvent CreateSynchronizationStartedEvent(int syncSessionId, SyncMode mode, SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
        {
            RefreshInstanceInfo();
            return new SynchronizationStartedEvent(instanceInfo, clock.UtcNow, syncSessionId, mode, direction, licenseId, profileAnalyticsInfo);
        }

        public AnalyticsEvent CreateSynchronizationSucceededEvent(int syncSessionId, SyncMode mode, SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
        {
            RefreshInstanceInfo();
            return new SynchronizationSucceededEvent(instanceInfo, clock.UtcNow, syncSessionId, mode, direction, licenseId, profileAnalyticsInfo);
        }

        public AnalyticsEvent CreateSynchronizationFailedEvent(int syncSessionId, SyncMode mode, SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
        {
            RefreshInstanceInfo();
            return new SynchronizationFailedEvent(instanceInfo, clock.UtcNow, syncSessionId, mode, direction, licenseId, profileAnalyticsInfo);
        }

        public AnalyticsEvent CreateChangeSetDownloadedEvent(ChangeSetAssociatedData[] associatedItems, Guid repoId, int changesetId)
        {
            RefreshInstanceInfo();
            // Change-set and commit events carry no licence, so an empty licence id is passed.
            return new ChangeSetDownloadedEvent(instanceInfo, clock.UtcNow, associatedItems, repoId, changesetId, licenseId: string.Empty);
        }

        public AnalyticsEvent CreateCommitDownloadedEvent(string repoId, string commitId)
        {
            RefreshInstanceInfo();
            return new CommitDownloadedEvent(instanceInfo, clock.UtcNow, repoId, commitId, licenseId: string.Empty);
        }

        public AnalyticsEvent CreateItemSynchronizationTimingEvent(int syncSessionId, string issueKeyOrWorkItemId, TimeSpan itemSyncDuration)
        {
            RefreshInstanceInfo();
            return new ItemSynchronizationTimingEvent(instanceInfo, clock.UtcNow, syncSessionId, issueKeyOrWorkItemId, itemSyncDuration, string.Empty);
        }

        public AnalyticsEvent CreateRestApiCallStartEvent(string methodType, string path)
        {
            RefreshInstanceInfo();
            return new RestApiCallStartEvent(instanceInfo, clock.UtcNow, methodType, path);
        }

        public AnalyticsEvent CreateRestApiCallFinishEvent(string methodType, string path, string responseCode)
        {
            RefreshInstanceInfo();
            return new RestApiCallFinishEvent(instanceInfo, clock.UtcNow, methodType, path, responseCode);
        }
        
        public AnalyticsEvent CreateAnalyticsConsentSetEvent(bool consentValue)
        {
            RefreshInstanceInfo();
            return new AnalyticsConsentSetEvent(instanceInfo, clock.UtcNow, consentValue);
        }

        private void RefreshInstanceInfo()
        {
            var currentTime = clock.UtcNow;
            // Example: fetched at t=0, an event at t=8s reuses it, while one at t=11s fetches
            // again and restarts the age at 11s.
            if (currentTime.Subtract(instanceInfoBirthDate) > InstanceInfoMaxAge)
            {
                instanceInfoBirthDate = currentTime;
                instanceInfo = instanceInfoProvider.GetInstanceInfo();
            }
        }
    }
}
