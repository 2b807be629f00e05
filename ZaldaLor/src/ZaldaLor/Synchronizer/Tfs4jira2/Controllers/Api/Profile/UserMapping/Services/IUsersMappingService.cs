/*
 * Declares user mapping with a strategy that can be set. SetMappingStrategy installs an
 * IUserMappingStrategy, and MapUsers takes Jira users, TFS users and already mapped users and
 * returns mapping requests.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.MappingStrategies;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.Services
{
    public interface IUsersMappingService
    {
        IReadOnlyCollection<UserMappingRequest> MapUsers(
            IEnumerable<UserToMap> jiraUsers,
            IEnumerable<UserToMap> tfsUsers,
            IEnumerable<UserMappingResponse> mappedUsers);

        void SetMappingStrategy(IUserMappingStrategy userMappingStrategy);
    }
}
