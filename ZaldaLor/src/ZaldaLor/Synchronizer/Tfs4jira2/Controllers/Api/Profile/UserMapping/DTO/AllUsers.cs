namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO
{
    using System.Collections.Generic;

    /// <summary>
    /// Mapping screen payload: the saved mappings plus the users of each system still offered for
    /// pairing.
    /// </summary>
    public class AllUsers
    {
        public AllUsers(
            IReadOnlyCollection<UserMappingResponse> mappings,
            IReadOnlyCollection<UserToMap> tfsUsers,
            IReadOnlyCollection<UserToMap> jiraUsers)
        {
            this.Mappings = mappings;
            this.TfsUsers = tfsUsers;
            this.JiraUsers = jiraUsers;
        }

        /// <summary>
        /// User mappings defined by users
        /// </summary>
        public IReadOnlyCollection<UserMappingResponse> Mappings { get; }

        /// <summary>
        /// All tfs users without pair
        /// </summary>
        public IReadOnlyCollection<UserToMap> TfsUsers { get; }

        /// <summary>
        /// All jira users without pair
        /// </summary>
        public IReadOnlyCollection<UserToMap> JiraUsers { get; }
    }
}
