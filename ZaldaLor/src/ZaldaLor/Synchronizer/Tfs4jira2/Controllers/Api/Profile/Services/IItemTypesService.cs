/*
 * Declares applying an API item types mapping to a profile, synchronously and with a cancellation
 * token.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Threading;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IItemTypesService
    {
        void SetUpInProfile(SyncProfile syncProfile, ItemTypesMapping itemTypes, CancellationToken cancellationToken);
    }
}
