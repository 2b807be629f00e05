/*
 * Git counterpart of ChangeSetDownloadedEvent: forwards every argument to CommitEvent and reports
 * the same "checkin_downloaded" Type code.
 */
using Newtonsoft.Json;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events.Checkins
{
    internal class CommitDownloadedEvent : CommitEvent
    {
        public CommitDownloadedEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp,
            string repoId, string commitId, string licenseId)
            : base(instanceInfo, timestamp, repoId, commitId, licenseId)
        {
        }

        public override string Type { get; } = "checkin_downloaded";
    }
}
