/*
 * Applies Active Directory settings from an API DTO to a sync profile, optionally proving the
 * connection first. SetUpInProfile calls TestActiveDirectoryCredentials only when a custom user
 * name attribute is requested. A failed test throws before any profile property is written, so the
 * profile keeps its previous AD settings.
 */
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;
using System;
using System.Security.Principal;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public class ActiveDirectoryProfileConfigurationService : IActiveDirectoryProfileConfigurationService
    {
        private readonly TfsIdentityCaster tfsIdentityCaster;
        private readonly string defaultAttributeName = "userPrincipalName";
        private static readonly ILog Log =
            LogManager.GetLogger(typeof(ActiveDirectoryProfileConfigurationService));

        public ActiveDirectoryProfileConfigurationService(TfsIdentityCaster tfsIdentityCaster)
        {
            this.tfsIdentityCaster = tfsIdentityCaster;
        }
        public void SetUpInProfile(SyncProfile syncProfile, ActiveDirectoryConfiguration activeDirectoryConfiguration)
        {
            // When the custom attribute is off, no test runs, but the server, login, password and
            // attribute name below are still copied from the DTO.
            if (activeDirectoryConfiguration.UseCustomUserNameAttribute)
            {
                TestActiveDirectoryCredentials(syncProfile, activeDirectoryConfiguration);
            }
            syncProfile.UseCustomAdUserProperty = activeDirectoryConfiguration.UseCustomUserNameAttribute;
            syncProfile.CustomAdHost = activeDirectoryConfiguration.ActiveDirectoryServer;
            syncProfile.CustomAdLogin = activeDirectoryConfiguration.Username;
            syncProfile.CustomAdPassword = activeDirectoryConfiguration.Password;
            syncProfile.CustomAdIdentityType = activeDirectoryConfiguration.AttributeName;
        }

        public void TestActiveDirectoryCredentials(SyncProfile syncProfile, ActiveDirectoryConfiguration activeDirectoryConfiguration)
        {
            try
            {
               
                // The credentials are placed on a separate profile built with a new Guid, so the
                // test does not set them on the caller's profile object.
                var testSyncProfile = new SyncProfile(Guid.NewGuid(), syncProfile)
                {
                    CustomAdHost = activeDirectoryConfiguration.ActiveDirectoryServer,
                    CustomAdLogin = activeDirectoryConfiguration.Username,
                    CustomAdPassword = activeDirectoryConfiguration.Password
                };
                var identityType = tfsIdentityCaster.getIdentityType(activeDirectoryConfiguration.AttributeName);

                // Success means openDomain returned without throwing. The using block disposes the
                // opened domain right after the debug log.
                using (tfsIdentityCaster.openDomain(testSyncProfile))
                {
                   Log.Debug("Connected to domain " + activeDirectoryConfiguration.ActiveDirectoryServer);

                }
            }
            catch (Exception e)
            {
                // The full exception is logged here, while the rethrown exception carries only its
                // message text.
                Log.Error("Active Directory connection test has failed", e);
                throw new Exception("Active directory connection test failed due to: " + e.Message);
            }
           
        }
    }
}
