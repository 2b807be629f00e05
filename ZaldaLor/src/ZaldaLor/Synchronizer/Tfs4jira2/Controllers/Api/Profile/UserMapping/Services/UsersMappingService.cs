/*
 * Proposes new user mappings with a strategy that can be swapped. Users on either side whose Key
 * already appears in an existing mapping are removed first. The remaining users go to the current
 * IUserMappingStrategy, and its output is copied into a read-only list.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.MappingStrategies;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.Services
{
    public class UsersMappingService : IUsersMappingService
    {
        private IUserMappingStrategy userMappingStrategy;

        public UsersMappingService(IUserMappingStrategy userMappingStrategy)
        {
            this.userMappingStrategy = userMappingStrategy;
        }

        public IReadOnlyCollection<UserMappingRequest> MapUsers(IEnumerable<UserToMap> jiraUsers, IEnumerable<UserToMap> tfsUsers, IEnumerable<UserMappingResponse> mappedUsers)
        {
            // These filters are deferred and rescan mappedUsers for each user. They run only when
            // ToList forces the strategy's result.
            jiraUsers = jiraUsers.Where(jiraUser => !IsUserAlreadyMapped(jiraUser, mappedUsers.Select(u => u.JiraUserToMap)));
            tfsUsers = tfsUsers.Where(tfsUser => !IsUserAlreadyMapped(tfsUser, mappedUsers.Select(u => u.TfsUserToMap)));
            return new ReadOnlyCollection<UserMappingRequest>(userMappingStrategy.MapUsers(jiraUsers, tfsUsers).ToList());
        }

        private bool IsUserAlreadyMapped(UserToMap user, IEnumerable<UserToMap> mappedUsers)
        {
            return mappedUsers.Any(mappedUser => mappedUser.Key == user.Key);
        }

        public void SetMappingStrategy(IUserMappingStrategy userMappingStrategy)
        {
            // Null is rejected here, so later MapUsers calls always have a strategy set through
            // this path.
            this.userMappingStrategy = userMappingStrategy ?? throw new ArgumentNullException(nameof(userMappingStrategy));
        }

    }
}
