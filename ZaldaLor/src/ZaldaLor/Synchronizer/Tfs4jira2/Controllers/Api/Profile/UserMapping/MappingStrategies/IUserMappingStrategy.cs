/*
 * Declares one strategy for pairing Jira users with TFS users. The JetBrains annotations mark both
 * input sequences and the returned sequence as expected to be non-null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.MappingStrategies
{
    public interface IUserMappingStrategy
    {
        [NotNull]
        IEnumerable<UserMappingRequest> MapUsers(
            [NotNull] IEnumerable<UserToMap> jiraUsers,
            [NotNull] IEnumerable<UserToMap> tfsUsers);
    }
}
