using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Synchronizer.WebApi.Contracts.Enums;

namespace Synchronizer.WebApi.Contracts
{
    /// <summary>
    /// The whole setup of a sync profile as the API reads and writes it.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ProfileConfiguration
    {
        public string Name { get; set; }

        public ProfileState State { get; set; }

        public string DisabledReason { get; set; }

        public int SyncInterval { get; set; }

        public SynchronizationDirection SyncDirection { get; set; }

        public JiraConfiguration JiraConfiguration { get; set; }

        public TfsConfiguration TfsConfiguration { get; set; }

        public ActiveDirectoryConfiguration ActiveDirectoryConfiguration { get; set; }

        public string CustomJiraFieldIdForTfsWorkItemId { get; set; }

        public string CustomTfsFieldNameForJiraIssueKey { get; set; }

        public SynchronizationDirectionWithDoNotSync CommentsSynchronizationDirection { get; set; }

        public SynchronizationDirectionWithDoNotSync AttachmentsSynchronizationDirection { get; set; }

        public SynchronizationDirectionWithDoNotSync HyperLinksSynchronizationDirection { get; set; }

        public SynchronizationDirectionWithDoNotSync SubtaskSynchronizationDirection { get; set; }

        public ItemTypesMapping ItemTypes { get; set; }

        public IReadOnlyCollection<FieldsMapping> Fields { get; set; }

        public StatusMapping Statuses { get; set; }

        public SubtaskMapping Subtasks { get; set; }

        public IReadOnlyCollection<LinksMapping> Links { get; set; }

        public Hierarchy Hierarchy { get; set; }

        public UsersMapping Users { get; set; }

        public QueryFilter QueryFilter { get; set; }
    }

    /// <summary>
    /// A profile setup to create or update a profile with; it carries the passwords.
    /// </summary>
    public class ProfileConfigurationRequest : ProfileConfiguration
    {
        /// <summary>
        /// Builds a request from a setup read elsewhere (which has no passwords): everything is
        /// copied, the Jira user and password become the given email and token, and the TFS
        /// password is the given one.
        /// </summary>
        public static ProfileConfigurationRequest FromResponse(ProfileConfigurationResponse response, string jiraEmail, string jiraToken, string tfsPassword)
        {
            var jira = response.JiraConfiguration;
            var tfs = response.TfsConfiguration;
            return new ProfileConfigurationRequest
            {
                Name = response.Name,
                State = response.State,
                DisabledReason = response.DisabledReason,
                SyncInterval = response.SyncInterval,
                SyncDirection = response.SyncDirection,
                JiraConfiguration = new JiraConfiguration
                {
                    Url = jira?.Url,
                    Project = jira?.Project,
                    IsCloud = jira?.IsCloud ?? false,
                    User = jiraEmail,
                    Password = jiraToken
                },
                TfsConfiguration = new TfsConfiguration
                {
                    Url = tfs?.Url,
                    Domain = tfs?.Domain,
                    User = tfs?.User,
                    CollectionId = tfs?.CollectionId,
                    Project = tfs?.Project,
                    IsCloud = tfs?.IsCloud ?? false,
                    Password = tfsPassword
                },
                ActiveDirectoryConfiguration = response.ActiveDirectoryConfiguration,
                CustomJiraFieldIdForTfsWorkItemId = response.CustomJiraFieldIdForTfsWorkItemId,
                CustomTfsFieldNameForJiraIssueKey = response.CustomTfsFieldNameForJiraIssueKey,
                CommentsSynchronizationDirection = response.CommentsSynchronizationDirection,
                AttachmentsSynchronizationDirection = response.AttachmentsSynchronizationDirection,
                HyperLinksSynchronizationDirection = response.HyperLinksSynchronizationDirection,
                SubtaskSynchronizationDirection = response.SubtaskSynchronizationDirection,
                ItemTypes = response.ItemTypes,
                Fields = response.Fields,
                Statuses = response.Statuses,
                Subtasks = response.Subtasks,
                Links = response.Links,
                Hierarchy = response.Hierarchy,
                Users = response.Users,
                QueryFilter = response.QueryFilter
            };
        }
    }

    /// <summary>
    /// A stored profile's setup. It has the profile's Guid and no passwords; a profile without a
    /// query filter may list its legacy field filters instead.
    /// </summary>
    public class ProfileConfigurationResponse : ProfileConfiguration
    {
        public string Guid { get; set; }

        public IReadOnlyCollection<Filter> JiraFilters { get; set; }

        public IReadOnlyCollection<Filter> TfsFilters { get; set; }
    }
}
