using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.DelegatingImplementation;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Common;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils.Validation;
using ZaldaLor.Synchronizer.Validators;
using ZaldaLor.Synchronizer.Validators.FilterValidation;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;
using SynchronizerValidationException = ZaldaLor.Synchronizer.Validators.FilterValidation.Exceptions.SynchronizerValidationException;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    /// <summary>
    /// Saves or removes user mappings of a profile.
    /// </summary>
    public interface IUsersService
    {
        void SetUpInProfile(SyncProfile syncProfile, UsersMapping users);

        void Clear(SyncProfile syncProfile);
    }
}
