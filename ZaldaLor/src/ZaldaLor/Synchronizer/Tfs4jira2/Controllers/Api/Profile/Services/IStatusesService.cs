/*
 * Declares applying an API status mapping to a profile, synchronously but with a cancellation
 * token.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using System.Threading;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IStatusesService
    {
        void SetUpInProfile(SyncProfile syncProfile, StatusMapping statuses, CancellationToken cancellationToken);
    }
}
