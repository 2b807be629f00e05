/*
 * Creates local sync profiles for profiles already migrated on the OnDemand side, and acknowledges
 * each one back. ProcessCommand loads the migration settings and fetches the migrated profile
 * configurations over HTTP. For each configuration it builds a new profile from the matching local
 * original, using the migration's Jira email and token and the original's TFS password. Profiles
 * are created one after another inside the ToList, while their acknowledgement tasks are awaited
 * together. A profile that fails to migrate is acknowledged as failed instead of stopping the
 * rest; failures while fetching or inside an acknowledgement task propagate out of ProcessCommand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Models.Migration;
using ZaldaLor.Synchronizer.Client;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration
{
    public class OnDemandGetProfilesService : Commands.ICommandService
    {
        private readonly IMigrationService migrationService;
        private readonly IApplicationSettingsService applicationSettingsService;
        private readonly IProfilesService profilesService;
        private readonly ISyncProfileService syncProfileService;
        private readonly IJsonServiceWrapper jsonServiceWrapper;
        private readonly IProfileMigrationAcknowledgeService profileMigrationAcknowledgeService;

        private static readonly ILog Log = LogManager.GetLogger(typeof(OnDemandGetProfilesService));

        public OnDemandGetProfilesService(IApplicationSettingsService applicationSettingsService,
            IMigrationService migrationService, ISyncProfileService syncProfileService, IProfilesService profilesService, IJsonServiceWrapper jsonServiceWrapper, IProfileMigrationAcknowledgeService profileMigrationAcknowledgeService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.migrationService = migrationService;
            this.syncProfileService = syncProfileService;
            this.profilesService = profilesService;
            this.jsonServiceWrapper = jsonServiceWrapper;
            this.profileMigrationAcknowledgeService = profileMigrationAcknowledgeService;
        }

        public async Task ProcessCommand(string migrationId, IAuthentication auth, CancellationToken cancelToken)
        {
            var migrationSettings = migrationService.GetMigrationSettings();

            // ToList runs every CreateProfileAndAcknowledge call right here, so all profiles are
            // created sequentially before any acknowledgement task is awaited.
            var tasks = FetchProfileConfigurations(migrationId, auth)
                .Select(configurationResponse => CreateProfileAndAcknowledge(migrationId, auth, cancelToken, configurationResponse, migrationSettings)).ToList();

            try
            {
                // WhenAll faults if any acknowledgement task faults; logging and rethrowing lets
                // OnDemandProbingService catch it and report the error to OnDemand.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (Exception)
            {
                Log.Error("Failed acknowledging profiles");
                throw;
            }

            Log.Debug("Finished creation of migrated sync profiles.");
        } 

        /// <summary>
        /// Returns the acknowledgement task without awaiting it. A synchronous exception from
        /// creating the profile, or from starting the success acknowledgement, switches to a
        /// failure acknowledgement for this profile. A fault inside the returned task is not caught
        /// here and surfaces at WhenAll.
        /// </summary>
        private Task CreateProfileAndAcknowledge(string migrationId, IAuthentication auth, CancellationToken cancelToken, ProfileConfigurationResponse configurationResponse, MigrationSettings migrationSettings)
        {
            try
            {
                CreateProfileFromProfileConfigurationResponse(configurationResponse, migrationSettings, cancelToken);
                return profileMigrationAcknowledgeService.AcknowledgeProfileMigration(migrationId, configurationResponse.Guid, auth, cancelToken);
            }
            catch (Exception e)
            {
                Log.Error($"Unable to migrate profile '{configurationResponse.Name}' ({configurationResponse.Guid}).", e);
                return profileMigrationAcknowledgeService.AcknowledgeAsFailProfileMigration(migrationId, configurationResponse.Guid, auth, cancelToken);
            }
        }

        /// <summary>
        /// The synchronizer id goes into the URL path while the migration id travels as a header;
        /// the JSON response is deserialized into an array of profile configurations.
        /// </summary>
        private ProfileConfigurationResponse[] FetchProfileConfigurations(string migrationId, IAuthentication auth)
        {
            Log.Debug("Fetching migrated sync profiles from OnDemand.");

            var synchronizerId = applicationSettingsService.SynchronizerGuid.ToString();
            var headers = new Dictionary<string, string>
            {
                { "X-MIGRATION-ID", migrationId }
            };

            return jsonServiceWrapper.GetJson(BuildInfo.OnDemandDeploymentUrl + "/rest/selfhosted/migration/command/" + synchronizerId + "/migrated-profiles", auth, headers).ToObject<ProfileConfigurationResponse[]>();
        }

        /// <summary>
        /// Guid.Parse throws on a malformed Guid, and that exception, like the missing-profile one
        /// below, makes the caller acknowledge this profile as failed.
        /// </summary>
        private void CreateProfileFromProfileConfigurationResponse(ProfileConfigurationResponse profileConfigurationResponse, MigrationSettings migrationSettings, CancellationToken cancellationToken)
        {
            var originalProfile = syncProfileService.Get(Guid.Parse(profileConfigurationResponse.Guid));

            // A missing original profile is logged and thrown, so the caller acknowledges it as
            // failed.
            if (originalProfile == null)
            {
                Log.Error($"Could not find sync profile with guid '{profileConfigurationResponse.Guid}'.");
                throw new InvalidOperationException($"Could not find sync profile with guid '{profileConfigurationResponse.Guid}'.");
            }

            var profileConfigurationRequest =
                ProfileConfigurationRequest.FromResponse(profileConfigurationResponse,
                    migrationSettings.JiraEmail,
                    migrationSettings.JiraToken,
                    originalProfile.TfsPassword);

            // Set after FromResponse, so it replaces whatever state the request received from the
            // response.
            profileConfigurationRequest.State = ProfileState.REMOVED;

            Log.Debug($"Creating migrated sync profile based on the original profile '{originalProfile.Guid}'.");

            var migratedProfile = profilesService.CreateProfile(profileConfigurationRequest, cancellationToken);

            // With EnableMigratedProfiles off, the new profile is still created, but the enabled
            // flag of neither profile is changed.
            if(migrationSettings.EnableMigratedProfiles)
            {
                // A non-null DisabledReason stops the swap and leaves both profiles as they are;
                // this is only a warning, so the profile is still acknowledged as migrated.
                if (migratedProfile.DisabledReason != null)
                {
                    Log.Warn($"Old sync profile {originalProfile.Guid} won't be disabled and newly migrated one '{migratedProfile.Guid}' won't be enabled. " +
                             $"Reason: {migratedProfile.DisabledReason}");
                    return;
                }

                Log.Debug($"Disabling old sync profile '{originalProfile.Guid}' and enabling newly migrated one '{migratedProfile.Guid}'.");
                // The original is disabled before the migrated profile is enabled; if the second
                // call throws, the caller acknowledges the profile as failed while the original
                // stays disabled.
                syncProfileService.SetEnabled(originalProfile, false);
                syncProfileService.SetEnabled(migratedProfile, true);
            }   
        }
    }
}
