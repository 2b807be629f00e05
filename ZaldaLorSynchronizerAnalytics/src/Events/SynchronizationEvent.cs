/*
 * Abstract base for the started, succeeded and failed sync events: it forwards instance info,
 * timestamp and license id to AnalyticsEvent and keeps the session id, mode and direction. The
 * Jira and Azure versions are copied out of ProfileAnalyticsInfo at construction, so the event
 * holds plain strings rather than the profile.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events
{
    [Serializable]
    internal abstract class SynchronizationEvent : AnalyticsEvent
    {
        protected SynchronizationEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp, int syncSessionId,
            SyncMode mode, SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
            : base(in instanceInfo, timestamp, licenseId)
        {
            SyncSessionId = syncSessionId;
            Mode = mode;
            Direction = direction;
            // Read once here; the event keeps these strings even if the profile's values change
            // afterwards.
            JiraVersion = profileAnalyticsInfo.JiraVersion;
            AzureVersion = profileAnalyticsInfo.AzureVersion;
        }

        [JsonProperty("sync_session_id")]
        public int SyncSessionId { get; }

        [JsonProperty("mode")]
        public SyncMode Mode { get; }

        [JsonProperty("direction")]
        public SyncDirection Direction { get; }

        [JsonProperty("jira_version")]
        public string JiraVersion { get; }

        [JsonProperty("azure_version")]
        public string AzureVersion { get; }
    }
}
