/*
 * Sync-failed event that adds nothing to SynchronizationEvent but its Type code,
 * "item_sync_failed". That literal repeats EventTypes.ItemSyncFailed, so the two must be changed
 * together.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events
{
    [Serializable]
    internal class SynchronizationFailedEvent : SynchronizationEvent
    {
        public SynchronizationFailedEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp, int syncSessionId,
            SyncMode mode, SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
            : base(instanceInfo, timestamp, syncSessionId, mode, direction, licenseId, profileAnalyticsInfo)
        {
        }

        public override string Type { get; } = "item_sync_failed";
    }
}
