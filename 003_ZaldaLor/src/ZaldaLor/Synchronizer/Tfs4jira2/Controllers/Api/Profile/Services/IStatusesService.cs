using Ex4 = ZaldaLor.Synchronizer.Domain.Exceptions;
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using System.Threading;
using ZaldaLor.Synchronizer.Synchronization.Common;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Common;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils.Validation;
using ZaldaLor.Synchronizer.Validators;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    /// <summary>
    /// Saves status mappings into a profile.
    /// </summary>
    public interface IStatusesService
    {
        void SetUpInProfile(SyncProfile syncProfile, StatusMapping statuses, CancellationToken cancellationToken);
    }
}
