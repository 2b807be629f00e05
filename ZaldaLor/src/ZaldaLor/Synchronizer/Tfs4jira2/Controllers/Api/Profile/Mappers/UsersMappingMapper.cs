/*
 * Builds the UsersMapping contract from stored user mappings. The defaults come from the profile's
 * UserMappingsConfiguration, or, when that is null, from the configuration of the first mapping;
 * OnDemandJira chooses account ids over usernames for both the default and each pair.
 */
using System.Collections.Generic;
using System.Linq;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Factories;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class UsersMappingMapper : IUsersMappingMapper
    {
        public UsersMapping Map(IReadOnlyCollection<Domain.Entity.UserMapping> userMappings, SyncProfile syncProfile)
        {
            UserMappingsConfiguration userMappingsConfiguration = syncProfile.UserMappingsConfiguration;
            if (userMappingsConfiguration == null)
            {
                // With no configuration and no mappings, both defaults are created from null and
                // the pair list is empty.
                if (userMappings.Count == 0)
                {
                    return new UsersMapping
                    {
                        JiraDefaultActionOrUser =
                            DefaultBehaviourFactory<UsersAction>.Create(null),
                        TfsDefaultActionOrUser = DefaultBehaviourFactory<UsersAction>.Create(null),
                        Mapping = new UserPair[0]
                    };
                }

                // The first mapping's configuration is used for all of them.
                userMappingsConfiguration = userMappings.First().UserMappingsConfiguration;
            }

            // With OnDemandJira set the account id is used, otherwise the username; the same
            // switch applies per pair below.
            var defaultJiraUsername = syncProfile.OnDemandJira
                ? userMappingsConfiguration.DefaultJiraAccountId
                : userMappingsConfiguration.DefaultJiraUsername;
            var defaultTfsUserDisplayName = userMappingsConfiguration.DefaultTfsUserDisplayName;

            return new UsersMapping
            {
                JiraDefaultActionOrUser = DefaultBehaviourFactory<UsersAction>.Create(defaultJiraUsername),
                TfsDefaultActionOrUser =
                    DefaultBehaviourFactory<UsersAction>.Create(defaultTfsUserDisplayName),
                Mapping = userMappings.Map(mapping =>
                {
                    // TfsUser is always the display name, whatever OnDemandJira is.
                    return new UserPair
                    {
                        JiraUser = syncProfile.OnDemandJira
                            ? mapping.JiraAccountId
                            : mapping.JiraUsername,
                        TfsUser = mapping.TfsUserDisplayName,
                    };
                }).ToList()
            };
        }
    }
}
