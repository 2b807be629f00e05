/*
 * Proposes user pairs by matching email addresses without regard to case.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.MappingStrategies
{
    public class UserEmailMappingStrategy : IUserMappingStrategy
    {
        public IEnumerable<UserMappingRequest> MapUsers(IEnumerable<UserToMap> jiraUsers, IEnumerable<UserToMap> tfsUsers)
        {
            // Jira users without an email are dropped first. A TFS user with a null email gets a
            // null key, which Join never matches. A Jira email that matches two TFS users gives
            // two requests.
            return jiraUsers
                .Where(user => !string.IsNullOrEmpty(user.Email))
                .Join(tfsUsers,
                    jiraUser => jiraUser.Email.ToLower(),
                    tfsUser => tfsUser.Email?.ToLower(),
                    (jiraUser, tfsUser) => new UserMappingRequest(jiraUser, tfsUser));
        }
    }
}
