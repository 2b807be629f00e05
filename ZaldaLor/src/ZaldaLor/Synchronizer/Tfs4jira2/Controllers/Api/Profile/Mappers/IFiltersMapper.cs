/*
 * Declares conversion between API filter contracts and internal filter entities. One filter goes
 * out to the contract, a contract filter comes back in with its filter type, and a query filter
 * becomes a profile-bound entity.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public interface IFiltersMapper
    {
        Filter Map(SynchronizationFilter filter);

        SynchronizationFilter TransformToSynchronizationFilter(
            Filter filter,
            FilterType type);

        SynchronizationQueryFilter TransformToSynchronizationQueryFilter(SyncProfile syncProfile,
            QueryFilter queryFilter);
    }
}
