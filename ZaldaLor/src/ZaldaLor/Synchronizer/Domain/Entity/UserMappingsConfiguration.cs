/*
 * Holds a named set of default users for one Jira and TFS connection, stored in the
 * UserMappingsConfigs table, and decides whether its Jira defaults still need details filled in
 * for a given profile.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    [Table("UserMappingsConfigs")]
    public class UserMappingsConfiguration
    {
        public int Id { get; set; }

        [Required]
        [MaxLength(500)]
        public string Name { get; set; }

        [Required]
        [MaxLength(2000)]
        public string JiraUrl { get; set; }

        [Required]
        [MaxLength(2000)]
        public string TfsUrl { get; set; }

        [MaxLength(200)]
        public string DefaultJiraAccountId { get; set; }

        [MaxLength(500)]
        public string DefaultJiraUsername { get; set; }

        [MaxLength(500)]
        public string DefaultJiraDisplayName { get; set; }

        [MaxLength(500)]
        public string DefaultTfsUserDisplayName { get; set; }

        /// <summary>
        /// Only DefaultJiraUsername is checked for the markers -empty-, -error- and -skip-.
        /// </summary>
        [NotMapped]
        public bool IsJiraDefaultTheSpecialValue =>
            "-empty-".Equals(DefaultJiraUsername) || "-error-".Equals(DefaultJiraUsername) || "-skip-".Equals(DefaultJiraUsername);

        public UserMappingsConfiguration()
        {
        }

        /// <summary>
        /// Takes the name and URLs from the profile and starts every default as -error-.
        /// </summary>
        public UserMappingsConfiguration(SyncProfile profile)
        {
            Name = profile.Name;
            JiraUrl = profile.JiraUrl;
            TfsUrl = profile.TfsUrl;
            DefaultJiraAccountId = "-error-";
            DefaultJiraUsername = "-error-";
            DefaultJiraDisplayName = "-error-";
            DefaultTfsUserDisplayName = "-error-";
        }

        public UserMappingsConfiguration UpdateWithOtherConfiguration(UserMappingsConfiguration sourceConfiguration)
        {
            Name = sourceConfiguration.Name;
            JiraUrl = sourceConfiguration.JiraUrl;
            TfsUrl = sourceConfiguration.TfsUrl;
            DefaultJiraAccountId = sourceConfiguration.DefaultJiraAccountId;
            DefaultJiraUsername = sourceConfiguration.DefaultJiraUsername;
            DefaultJiraDisplayName = sourceConfiguration.DefaultJiraDisplayName;
            DefaultTfsUserDisplayName = sourceConfiguration.DefaultTfsUserDisplayName;
            return this;
        }

        /// <summary>
        /// Sets the three Jira defaults only; DefaultTfsUserDisplayName is left unchanged.
        /// </summary>
        public void AssignToAllJiraDefaultsSameValue(string defaultValue)
        {
            DefaultJiraAccountId = defaultValue;
            DefaultJiraDisplayName = defaultValue;
            DefaultJiraUsername = defaultValue;
        }

        /// <summary>
        /// With a special username, Cloud needs enriching only when the account id is empty, and
        /// server never does, because the username itself is non-empty. With an empty username
        /// nothing is needed. Otherwise Cloud needs the account id and server needs the display
        /// name; for example, server with a real username and a null display name gives true.
        /// </summary>
        public bool RequiresJiraDefaultsEnriching(SynchronizationProfile synchronizationProfile)
        {
            if (IsJiraDefaultTheSpecialValue)
            {
                return string.IsNullOrEmpty(synchronizationProfile.JiraIsCloud ? DefaultJiraAccountId : DefaultJiraUsername);
            }

            if (string.IsNullOrEmpty(DefaultJiraUsername))
            {
                return false;
            }

            return synchronizationProfile.JiraIsCloud
                ? string.IsNullOrEmpty(DefaultJiraAccountId)
                : string.IsNullOrEmpty(DefaultJiraDisplayName);
        }
    }
}
