/*
 * Declares creation of a new profile from an API profile configuration request, with a
 * cancellation token. The created SyncProfile entity is returned to the caller.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Threading;
using ZaldaLor.Synchronizer.Services.Jira;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IProfilesService
    {
        SyncProfile CreateProfile(ProfileConfigurationRequest profileConfiguration, CancellationToken cancellationToken);
    }
}
