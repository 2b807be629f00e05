/*
 * Pair of a TFS user and a Jira user to save as a mapping, with an optional existing mapping id.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO
{
    public struct UserMappingRequest
    {
        public UserMappingRequest(int id, UserToMap tfsUserToMap, UserToMap jiraUserToMap)
        {
            this.Id = id;
            this.TfsUserToMap  = tfsUserToMap;
            this.JiraUserToMap = jiraUserToMap;
        }

        /// <summary>
        /// The Jira user comes first here, unlike the three-argument constructor. Id is 0, which
        /// marks a new mapping.
        /// </summary>
        public UserMappingRequest(UserToMap jiraUser, UserToMap tfsUser)
        {
            this.Id = 0;
            this.TfsUserToMap  = tfsUser;
            this.JiraUserToMap = jiraUser;
        }

        /// <summary>
        ///     For existing mapping, before remap, passing id existing mapping is setting
        ///     new additional statuses
        /// </summary>
        public int Id { get; set; }

        public UserToMap TfsUserToMap { get; set; }

        public UserToMap JiraUserToMap { get; set; }
    }
}
