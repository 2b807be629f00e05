/*
 * Pairs one Jira user, given by account id, display name and username, with a TFS display name
 * inside a required user-mapping configuration.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZaldaLor.Synchronizer.Domain.Entity
{
    public class UserMapping
    {
        public int Id { get; set; }

        [Required]
        public virtual UserMappingsConfiguration UserMappingsConfiguration { get; set; }

        [MaxLength(200)]
        public string JiraAccountId { get; set; }

        [MaxLength(500)]
        public string JiraDisplayName { get; set; }

        [MaxLength(500)]
        public string JiraUsername { get; set; }

        [MaxLength(500)]
        public string TfsUserDisplayName { get; set; }

        public UserMapping()
        {
        }

        /// <summary>
        /// Leaves JiraAccountId and JiraDisplayName null.
        /// </summary>
        public UserMapping(string jiraUsername, string tfsUserDisplayName, UserMappingsConfiguration userMappingsConfiguration)
        {
            JiraUsername = jiraUsername;
            TfsUserDisplayName = tfsUserDisplayName;
            UserMappingsConfiguration = userMappingsConfiguration;
        }

        /// <summary>
        /// Overwrites the four user fields from dataSource but keeps this row's Id and
        /// configuration, then returns this so calls can chain.
        /// </summary>
        public UserMapping UpdateFromOtherMapping(UserMapping dataSource)
        {
            JiraAccountId = dataSource.JiraAccountId;
            JiraDisplayName = dataSource.JiraDisplayName;
            JiraUsername = dataSource.JiraUsername;
            TfsUserDisplayName = dataSource.TfsUserDisplayName;
            return this;
        }
    }
}
