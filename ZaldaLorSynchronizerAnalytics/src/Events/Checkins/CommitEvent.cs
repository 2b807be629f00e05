/*
 * Abstract base for Git commit events: it passes instance info, timestamp and license id to
 * AnalyticsEvent, fixes the VCS type to Git, and keeps repository and commit ids as strings,
 * unlike the Guid and int used by ChangeSetEvent.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Analytics.Enums;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events.Checkins
{
    [Serializable]
    internal abstract class CommitEvent : AnalyticsEvent
    {
        protected CommitEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp,
            string repoId, string commitId, string licenseId)
            : base(in instanceInfo, timestamp, licenseId)
        {
            VersionControlSystemType = VersionControlSystemType.Git;
            RepoId = repoId;
            CommitId = commitId;
        }

        [JsonProperty("vcs_type")]
        public VersionControlSystemType VersionControlSystemType { get; }

        [JsonProperty("repo_id")]
        public string RepoId { get; }

        [JsonProperty("commit_id")]
        public string CommitId { get; }
    }
}
