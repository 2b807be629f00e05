/*
 * Declares conversion of a profile's stored user mapping entities into the UsersMapping contract,
 * with the profile passed alongside the entity collection.
 */
using System.Collections.Generic;
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public interface IUsersMappingMapper
    {
        UsersMapping Map(IReadOnlyCollection<Domain.Entity.UserMapping> userMappings, SyncProfile syncProfile);
    }
}
