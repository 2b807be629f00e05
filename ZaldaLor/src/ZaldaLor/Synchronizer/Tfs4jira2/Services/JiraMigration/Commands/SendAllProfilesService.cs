/*
 * Handles the command that uploads this synchronizer's profiles to the cloud deployment. It loads
 * all sync profiles and keeps the enabled ones whose OnDemandJira flag is false. Each kept profile
 * is mapped to a ProfileConfigurationResponse with its stored user mappings attached. The whole
 * array is then posted in one request tagged with the migration and synchronizer ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraMigration.Commands
{
    public class SendAllProfilesService : ICommandService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly IUserMappingRepository userMappingRepository;
        private readonly IProfileConfigurationMapper profileConfigurationMapper;
        private readonly IUsersMappingMapper usersMappingMapper;
        private readonly Guid synchronizerId;
        private readonly IJsonServiceWrapper jsonService;
        
        /// <summary>
        /// The user mapping mapper is taken as the concrete UsersMappingMapper type but stored
        /// behind its interface.
        /// </summary>
        public SendAllProfilesService(
            ISyncProfileService syncProfileService,
            IUserMappingRepository userMappingRepository,
            IProfileConfigurationMapper profileConfigurationMapper,
            Guid synchronizerId,
            IJsonServiceWrapper jsonService,
            UsersMappingMapper usersMappingMapper)
        {
            this.syncProfileService = syncProfileService;
            this.userMappingRepository = userMappingRepository;
            this.profileConfigurationMapper = profileConfigurationMapper;
            this.jsonService = jsonService;
            this.usersMappingMapper = usersMappingMapper;
            this.synchronizerId = synchronizerId;
        }

        public Task ProcessCommand(string migrationId, IAuthentication auth, CancellationToken cancellationToken)
        {
            // Profiles are loaded with CancellationToken.None, not the command's token, so
            // cancelling the command does not stop this load.
            var profiles = this.syncProfileService
                .GetAll(CancellationToken.None)
                .Filter(profile => profile.State == SyncProfileState.Enabled && !profile.OnDemandJira)
                .Map(MapProfile);

            // ToArray forces the mapping, so user mappings are read for every selected profile
            // before anything is sent. If no profile matches, an empty array is still posted.
            SendProfiles(profiles.ToArray(), migrationId, auth);

            return Task.CompletedTask;
        }

        private IReadOnlyCollection<UserMapping> GetAllStoredUserMappings(SyncProfile profile)
        {
            // Convert.ToInt32 turns the profile's configuration id into the repository key. A
            // value that cannot convert throws and stops the whole upload.
            return this.userMappingRepository.GetAll(Convert.ToInt32(profile.UserMappingsConfigurationId)).ToArray();
        }
        
        private void SendProfiles(ProfileConfigurationResponse[] profiles, string migrationId, IAuthentication auth)
        {
            var profileMigrationUrl = $"{BuildInfo.OnDemandDeploymentUrl}/rest/selfhosted/migration/command/profiles";
            
            // The post expects 200 OK, and the two headers tie the upload to this migration and
            // synchronizer.
            jsonService.PostJson(
                profileMigrationUrl, 
                auth, 
                profiles, 
                HttpStatusCode.OK, 
                new Dictionary<string, string>
                {
                    {"X-MIGRATION-ID", migrationId},
                    {"X-MIGRATION-SYNCHRONIZER-ID", synchronizerId.ToString()},
                });
        }
        
        private ProfileConfigurationResponse MapProfile(SyncProfile profile)
        {
            var response = profileConfigurationMapper.Map(profile, false);
            var userMappings = GetAllStoredUserMappings(profile);
            // Users is overwritten after the base mapping, so the user list always comes from the
            // repository rather than from the profile mapper.
            response.Users = usersMappingMapper.Map(userMappings, profile);
                    
            return response;
        }
    }
}
