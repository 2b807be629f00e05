/*
 * Declares storage of user mappings grouped under a user mappings configuration id. It supports
 * listing, an any-exists check, two lookups, save and delete.
 */
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Extensions;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Repositories
{
    public interface IUserMappingRepository
    {
        IList<Domain.Entity.UserMapping> GetAll(int userMappingsConfigurationId);

        bool HasAnyMapping(int userMappingsConfigurationId);

        /// <summary>
        /// Lookups return a LanguageExt Option, so a missing mapping comes back as None rather than
        /// null.
        /// </summary>
        Option<Domain.Entity.UserMapping> GetByJiraAccountId(
            int userMappingsConfigurationId,
            string jiraAccountId);

        Option<Domain.Entity.UserMapping> GetByTfsDisplayName(int userMappingsConfigurationId, string tfsDisplayName);

        Domain.Entity.UserMapping Save(int userMappingsConfigurationId, Domain.Entity.UserMapping userMapping);

        bool Delete(int userMappingId);
    }
}
