/*
 * Type codes for the events, equal to the literals the event classes return from Type. Both
 * downloaded events use CheckinDownloaded, so Type alone does not tell a Git commit from a TFVC
 * changeset; the vcs_type field does.
 */
namespace ZaldaLor.Synchronizer.Analytics.StaticData
{
    internal static class EventTypes
    {
        public const string ItemSyncStarted = "item_sync_started";
        public const string ItemSyncSucceeded = "item_sync_succeeded";
        public const string ItemSyncFailed = "item_sync_failed";
        public const string CheckinDownloaded = "checkin_downloaded";
        public const string ItemSynchronizationTiming = "item_synchronization_timing";
        public const string RestApiCallStarted = "rest_api_call_started";
        public const string RestApiCallFinished = "rest_api_call_finished";
        public const string AnalyticsConsentSet = "analytics_consent_set";
    }
}
