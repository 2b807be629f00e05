/*
 * Abstract base for TFVC changeset events: it forwards instance info, timestamp and license id to
 * AnalyticsEvent and keeps the repository Guid, the changeset number and the associated items,
 * each under a snake_case JSON name. Type is not set here, so each subclass overrides it with its
 * own code.
 */
using Newtonsoft.Json;
using ZaldaLor.Synchronizer.Analytics.Enums;
using ZaldaLor.Synchronizer.Analytics.Models;
using System;

namespace ZaldaLor.Synchronizer.Analytics.Events.Checkins
{
    [Serializable]
    internal abstract class ChangeSetEvent : AnalyticsEvent
    {
        protected ChangeSetEvent(InstanceInfo instanceInfo, DateTimeOffset timestamp,
            ChangeSetAssociatedData[] associatedItems, Guid repoId, int changesetId,
            string licenseId)
            : base(in instanceInfo, timestamp, licenseId)
        {
            // Not a parameter: every changeset event reports TFVC, which is what separates it from
            // a commit event sharing the same Type code.
            VersionControlSystemType = VersionControlSystemType.TFVC;
            AssociatedItems = associatedItems;
            RepoId = repoId;
            ChangesetId = changesetId;
        }

        [JsonProperty("vcs_type")]
        public VersionControlSystemType VersionControlSystemType { get; }

        [JsonProperty("associated_items")]
        public ChangeSetAssociatedData[] AssociatedItems { get; }

        [JsonProperty("repo_id")]
        public Guid RepoId { get; }

        [JsonProperty("changeset_id")]
        public int ChangesetId { get; }
    }
}
