/*
 * Declares building the API profile configuration response from a stored profile. A flag chooses
 * whether older filters are translated for the response.
 */
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public interface IProfileConfigurationMapper
    {
        ProfileConfigurationResponse Map(SyncProfile syncProfile, bool translateOldFilters);
    }
}
