/*
 * Declares Active Directory handling for a profile. It applies a configuration to the profile and
 * tests that configuration's credentials in the context of the same profile.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public interface IActiveDirectoryProfileConfigurationService
    {
        void SetUpInProfile(SyncProfile syncProfile, ActiveDirectoryConfiguration activeDirectoryConfiguration);

        void TestActiveDirectoryCredentials(SyncProfile syncProfile, ActiveDirectoryConfiguration activeDirectoryConfiguration);
    }
}
