/*
 * JSON field names for the events, grouped by event kind. Each event property shown with a
 * JsonProperty attribute uses one of these strings, but writes it as a literal rather than reading
 * the constant, so a rename here must be repeated on the matching property by hand.
 */
namespace ZaldaLor.Synchronizer.Analytics.StaticData
{
    internal static class TankNames
    {
        // Event Base.
        public const string Type = "code";
        /// <summary>
        /// The base entry for the Type member is the key "code", not "type".
        /// </summary>
        public const string Timestamp = "timestamp";
        public const string LicenseId = "license_id";
        public const string ProductKey = "product_key";
        public const string SynchronizerId = "synchronizer_id";
        public const string SynchronizerVersion = "synchronizer_version";
        public const string Origin = "origin";

        // Synchronization.
        public const string AzureVersion = "azure_version";
        public const string JiraVersion = "jira_version";
        public const string Direction = "direction";
        public const string Mode = "mode";
        public const string SyncSessionId = "sync_session_id";
        /// <summary>
        /// The host operating system key is listed with the sync fields, yet SynchronizationEvent
        /// declares no property that carries it.
        /// </summary>
        public const string HostOperatingSystem = "host_os";

        // Changeset and Commit

        public const string VersionControlSystemType = "vcs_type";
        public const string AssociatedItems = "associated_items";
        public const string AzureItemId = "azure_item_id";
        public const string AzureItemProjectId = "azure_item_project_id";
        /// <summary>
        /// repo_id holds a Guid for changesets and a plain string for commits, under the same key.
        /// </summary>
        public const string RepoId = "repo_id";
        public const string ChangesetId = "changeset_id";
        public const string CommitId = "commit_id";

        // Item synchronization timing.
        public const string IssueKeyOrWorkItemId = "issue_key_or_work_item_id";
        public const string ItemSyncDuration = "item_sync_duration";

        // Rest API.
        public const string ResponseCode = "response_code";
        public const string RestPath = "rest_path";
        public const string RestMethodType = "rest_method_type";

        // Consent.
        public const string ConsentValue = "consent_value";
    }
}
