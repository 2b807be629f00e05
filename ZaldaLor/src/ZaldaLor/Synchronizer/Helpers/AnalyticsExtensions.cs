/*
 * Turns synchronization lifecycle events into IAnalytics calls. Each of the six public methods
 * pairs one of started, succeeded or failed with a fixed SyncMode, Initial or Periodic. The
 * session id and license id are forwarded unchanged. The direction is translated from the domain
 * SynchronizationDirection to the analytics SyncDirection, and the profile is reduced to a
 * ProfileAnalyticsInfo.
 */
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Helpers
{
    public static class AnalyticsExtensions
    {
        /// <summary>
        /// The Initial and Periodic variants of each event differ only in the SyncMode they pass;
        /// both send the same remaining arguments to the same IAnalytics method.
        /// </summary>
        public static void InitialItemSynchronizationStarted(this IAnalytics analytics, int syncSessionId, SynchronizationDirection direction, string licenseId, SyncProfile syncProfile)
        {
            analytics.SynchronizationStarted(syncSessionId, SyncMode.Initial, MapDirection(direction), licenseId, CreateProfileAnalyticsInfo(syncProfile));
        }

        public static void PeriodicItemSynchronizationStarted(this IAnalytics analytics, int syncSessionId, SynchronizationDirection direction, string licenseId, SyncProfile syncProfile)
        {
            analytics.SynchronizationStarted(syncSessionId, SyncMode.Periodic, MapDirection(direction), licenseId, CreateProfileAnalyticsInfo(syncProfile));
        }

        public static void InitialItemSynchronizationSucceeded(this IAnalytics analytics, int syncSessionId, SynchronizationDirection direction, string licenseId, SyncProfile syncProfile)
        {
            analytics.SynchronizationSucceeded(syncSessionId, SyncMode.Initial, MapDirection(direction), licenseId, CreateProfileAnalyticsInfo(syncProfile));
        }

        public static void PeriodicItemSynchronizationSucceeded(this IAnalytics analytics, int syncSessionId, SynchronizationDirection direction, string licenseId, SyncProfile syncProfile)
        {
            analytics.SynchronizationSucceeded(syncSessionId, SyncMode.Periodic, MapDirection(direction), licenseId, CreateProfileAnalyticsInfo(syncProfile));
        }

        public static void InitialItemSynchronizationFailed(this IAnalytics analytics, int syncSessionId, SynchronizationDirection direction, string licenseId, SyncProfile syncProfile)
        {
            analytics.SynchronizationFailed(syncSessionId, SyncMode.Initial, MapDirection(direction), licenseId, CreateProfileAnalyticsInfo(syncProfile));
        }

        public static void PeriodicItemSynchronizationFailed(this IAnalytics analytics, int syncSessionId, SynchronizationDirection direction, string licenseId, SyncProfile syncProfile)
        {
            analytics.SynchronizationFailed(syncSessionId, SyncMode.Periodic, MapDirection(direction), licenseId, CreateProfileAnalyticsInfo(syncProfile));  
        }

        /// <summary>
        /// Only JiraVersion and TfsVersion leave the profile; a null syncProfile throws
        /// NullReferenceException here, before any analytics call.
        /// </summary>
        private static ProfileAnalyticsInfo CreateProfileAnalyticsInfo(SyncProfile syncProfile)
        {
            return new ProfileAnalyticsInfo(syncProfile.JiraVersion, syncProfile.TfsVersion);
        }

        /// <summary>
        /// Any direction other than the two known ones is reported as Unknown rather than
        /// failing.
        /// </summary>
        private static SyncDirection MapDirection(SynchronizationDirection direction)
        {
            // TfsToJira maps to AzureToJira and JiraToTfs maps to JiraToAzure, so the analytics
            // side names the TFS end Azure.
            return direction switch
            {
                SynchronizationDirection.TfsToJira => SyncDirection.AzureToJira,
                SynchronizationDirection.JiraToTfs => SyncDirection.JiraToAzure,
                _ => SyncDirection.Unknown
            };
        }
    }
}
