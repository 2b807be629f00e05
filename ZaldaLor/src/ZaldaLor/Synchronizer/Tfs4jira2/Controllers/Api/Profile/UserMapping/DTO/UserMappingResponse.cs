/*
 * Saved user mapping sent back to the client, with its id and both users.
 */
using System.Web;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO
{
    public class UserMappingResponse
    {
        /// <summary>
        /// Arguments come in Jira, then TFS order.
        /// </summary>
        public UserMappingResponse(int id, UserToMap jiraUserToMap, UserToMap tfsUserToMap)
        {
            this.Id = id;
            this.TfsUserToMap  = tfsUserToMap;
            this.JiraUserToMap = jiraUserToMap;
        }

        public int Id { get; }

        public UserToMap TfsUserToMap { get; }

        public UserToMap JiraUserToMap { get; }
    }
}
