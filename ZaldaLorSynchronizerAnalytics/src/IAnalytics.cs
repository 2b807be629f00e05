/*
 * Public entry point the synchronizer calls to record analytics: one void method per event kind, a
 * consent switch and Flush. Flush is the only member returning a Task, so a caller can await only
 * the flush, which also takes a forceFlush flag. Only the three sync methods take a license id and
 * profile info.
 */
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Analytics
{
    public interface IAnalytics
    {
        Task Flush(CancellationToken cancellationToken, bool forceFlush = false);

        void SynchronizationStarted(int syncSessionId, SyncMode mode, SyncDirection direction,
            string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo);

        void SynchronizationSucceeded(int syncSessionId, SyncMode mode, SyncDirection direction,
            string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo);

        void SynchronizationFailed(int syncSessionId, SyncMode mode, SyncDirection direction,
            string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo);

        void ChangeSetDownloaded(ChangeSetAssociatedData[] associatedItems, Guid repoId, int changesetId);

        void CommitDownloaded(string repoId, string commitId);

        void ItemSynchronizationTiming(int syncSessionId, string issueKeyOrWorkItemId, TimeSpan syncDuration);

        void RestApiCallStarted(string methodType, string path);

        /// <summary>
        /// The int responseCode here meets a string parameter in CreateRestApiCallFinishEvent, so
        /// an implementation has to convert it.
        /// </summary>
        void RestApiCallFinished(string methodType, string path, int responseCode);

        void AnalyticsConsentChange(bool consentValue);
    }
}
