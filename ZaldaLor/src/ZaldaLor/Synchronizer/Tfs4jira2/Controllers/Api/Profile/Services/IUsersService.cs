/*
 * Declares applying an API users mapping to a profile and clearing the profile's user mappings.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using SynchronizationProfile = ZaldaLor.Synchronizer.Domain.SynchronizationProfile;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IUsersService
    {
        void SetUpInProfile(SyncProfile syncProfile, UsersMapping users);

        /// <summary>
        /// Clear takes no mapping argument, only the profile to clear, and neither method takes a
        /// cancellation token.
        /// </summary>
        void Clear(SyncProfile syncProfile);
    }
}
