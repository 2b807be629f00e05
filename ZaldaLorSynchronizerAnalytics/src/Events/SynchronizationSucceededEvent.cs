/*
 * Sync-succeeded event that adds only its Type code, "item_sync_succeeded", to
 * SynchronizationEvent. This literal duplicates EventTypes.ItemSyncSucceeded, so a rename needs
 * both places.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events
{
    [Serializable]
    internal class SynchronizationSucceededEvent : SynchronizationEvent
    {
        public SynchronizationSucceededEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp, int syncSessionId,
            SyncMode mode, SyncDirection direction, string licenseId, ProfileAnalyticsInfo profileAnalyticsInfo)
            : base(instanceInfo, timestamp, syncSessionId, mode, direction, licenseId, profileAnalyticsInfo)
        {
        }

        public override string Type { get; } = "item_sync_succeeded";
    }
}
