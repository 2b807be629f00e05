using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Domain.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using Synchronizer.WebApi.Contracts;
using Ex2 = ZaldaLor.Synchronizer.Domain.Exceptions;
using Ex1 = ZaldaLor.Synchronizer.Tfs4jira2.Repositories.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.ActiveDirectories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Common;
using ZaldaLor.Synchronizer.Web.ActiveDirectoryConfigurations;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    /// <summary>
    /// Sets and tests Active Directory settings of a profile.
    /// </summary>
    public interface IActiveDirectoryProfileConfigurationService
    {
        void SetUpInProfile(SyncProfile syncProfile, ActiveDirectoryConfiguration activeDirectoryConfiguration);

        /// <summary>
        /// Tests the credentials without saving them.
        /// </summary>
        void TestActiveDirectoryCredentials(SyncProfile syncProfile, ActiveDirectoryConfiguration activeDirectoryConfiguration);
    }
}
