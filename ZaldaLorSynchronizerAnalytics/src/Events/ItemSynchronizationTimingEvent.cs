/*
 * Records how long one issue or work item took to sync within a session, tagged
 * "item_synchronization_timing". The instance info arrives as an in parameter and is passed on to
 * the base by reference. The duration stays a TimeSpan, so its JSON form follows the serializer's
 * TimeSpan handling.
 */
using Newtonsoft.Json;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events
{
    [Serializable]
    internal class ItemSynchronizationTimingEvent : AnalyticsEvent
    {
        public ItemSynchronizationTimingEvent(in InstanceInfo instanceInfo, DateTimeOffset timestamp,
            int syncSessionId, string issueOrWorkItemId, TimeSpan itemSyncDuration, string licenseId)
            : base(in instanceInfo, timestamp, licenseId)
        {
            // The parameter is named issueOrWorkItemId, but the value lands in the key-or-id
            // property written as issue_key_or_work_item_id.
            IssueKeyOrWorkItemId = issueOrWorkItemId;
            ItemSyncDuration = itemSyncDuration;
            SyncSessionId = syncSessionId;
        }

        public override string Type { get; } = "item_synchronization_timing";

        [JsonProperty("issue_key_or_work_item_id")]
        public string IssueKeyOrWorkItemId { get; }

        [JsonProperty("item_sync_duration")]
        public TimeSpan ItemSyncDuration { get; }

        [JsonProperty("sync_session_id")]
        public int SyncSessionId { get; }
    }
}
