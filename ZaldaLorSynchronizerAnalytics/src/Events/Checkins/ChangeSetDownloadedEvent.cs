/*
 * Concrete TFVC changeset event that passes every constructor argument unchanged to ChangeSetEvent
 * and adds only its Type code, "checkin_downloaded", a code CommitDownloadedEvent also returns for
 * Git.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events.Checkins
{
    [Serializable]
    internal class ChangeSetDownloadedEvent : ChangeSetEvent
    {
        public ChangeSetDownloadedEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp,
            ChangeSetAssociatedData[] associatedItems, Guid repoId, int changesetId,
            string licenseId)
            : base(instanceInfo, timestamp, associatedItems, repoId, changesetId, licenseId)
        {
        }

        public override string Type { get; } = "checkin_downloaded";
    }
}
