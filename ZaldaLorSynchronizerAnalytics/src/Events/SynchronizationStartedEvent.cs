/*
 * Sync-started event that adds only its Type code, "item_sync_started", to SynchronizationEvent.
 * The string duplicates EventTypes.ItemSyncStarted and must stay equal to it.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events
{
    [Serializable]
    internal class SynchronizationStartedEvent : SynchronizationEvent
    {
        public SynchronizationStartedEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp, int syncSessionId,
            SyncMode mode, SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
            : base(instanceInfo, timestamp, syncSessionId, mode, direction, licenseId, profileAnalyticsInfo)
        {
        }

        public override string Type { get; } = "item_sync_started";
    }
}
