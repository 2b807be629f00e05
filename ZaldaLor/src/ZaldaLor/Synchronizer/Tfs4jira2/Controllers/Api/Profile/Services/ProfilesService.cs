/*
 * Builds and rewrites Jira–TFS synchronization profiles from an API configuration request.
 * ProfilesService gives a profile its connection and direction settings, persists it, then hands
 * each area (item types, fields, statuses, links, subtasks, users, filter, hierarchy) to its own
 * service in a fixed order. If any step throws, creation deletes the profile, and update clears
 * the new state and rebuilds the old profile from a snapshot taken beforehand. StatusesService and
 * SubtasksService each remove their one field mapping, found by its Jira field key, and add it
 * again with mode, direction, value mappings and defaults. UsersService deletes the stored user
 * mappings and writes defaults and one mapping per requested pair, resolving Jira display names
 * from the provider's user list.
 */
using LanguageExt;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Utils;
using ZaldaLor.Synchronizer.Utils.Jira;
using Synchronizer.WebApi.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public class ProfilesService : IProfilesService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly IUserMappingRepository userMapRepository;
        private readonly ISyncProfileFactory syncProfileFactory;
        private readonly IItemTypesService itemTypesService;
        private readonly ILinksService linksService;
        private readonly IStatusesService statusesService;
        private readonly ISubtasksService subtasksService;
        private readonly IFieldsService fieldsService;
        private readonly IUsersService usersService;
        private readonly IFiltersService filterService;
        private readonly IHierarchyService hierarchyService;
        private readonly IProfileConfigurationMapper profileConfigurationMapper;
        private readonly IUsersMappingMapper usersMappingMapper;
        private readonly ISynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionWithDoNotSyncMapper;
        private readonly IActiveDirectoryProfileConfigurationService activeDirectoryProfileConfigurationService;

        public ProfilesService(
            ISyncProfileService syncProfileService,
            IUserMappingRepository userMapRepository,
            ISyncProfileFactory syncProfileFactory,
            IItemTypesService itemTypesService,
            ILinksService linksService,
            IStatusesService statusesService,
            ISubtasksService subtasksService,
            IFieldsService fieldsService,
            IUsersService usersService,
            IFiltersService filterService,
            IHierarchyService hierarchyService,
            IProfileConfigurationMapper profileConfigurationMapper,
            IUsersMappingMapper usersMappingMapper,
            ISynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionWithDoNotSyncMapper,
            IActiveDirectoryProfileConfigurationService activeDirectoryProfileConfigurationService)
        {
            this.syncProfileService = syncProfileService;
            this.userMapRepository = userMapRepository;
            this.syncProfileFactory = syncProfileFactory;
            this.itemTypesService = itemTypesService;
            this.linksService = linksService;
            this.statusesService = statusesService;
            this.subtasksService = subtasksService;
            this.fieldsService = fieldsService;
            this.usersService = usersService;
            this.filterService = filterService;
            this.hierarchyService = hierarchyService;
            this.profileConfigurationMapper = profileConfigurationMapper;
            this.usersMappingMapper = usersMappingMapper;
            this.synchronizationDirectionWithDoNotSyncMapper = synchronizationDirectionWithDoNotSyncMapper;
            this.activeDirectoryProfileConfigurationService = activeDirectoryProfileConfigurationService;
        }

        /// <summary>
        /// Creates a profile under a fresh Guid. Basic settings are applied before the try block,
        /// so a failure there stores nothing. A failure during Add or population makes the code
        /// call Delete on the profile and rethrow the original exception.
        /// </summary>
        public SyncProfile CreateProfile(ProfileConfigurationRequest profileConfiguration, CancellationToken cancellationToken)
        {
            var syncProfile = syncProfileFactory.Create(Guid.NewGuid());

            SetBasicSettings(syncProfile, profileConfiguration);

            try
            {
                // The profile must be stored before population, because the area services look it
                // up by Guid. StatusesService and SubtasksService both read it back through
                // syncProfileService.Get. SubtasksService also queries the database row with
                // First, which throws if no row exists.
                syncProfileService.Add(syncProfile);

                PopulateDataInSyncProfile(syncProfile, profileConfiguration, cancellationToken);
            }
            catch
            {
                syncProfileService.Delete(syncProfile);

                throw;
            }

            return syncProfile;
        }

        /// <summary>
        /// Replaces a profile's configuration while keeping its Guid. A new object is created and
        /// copied from the old one. The old configuration, including its user mappings, is
        /// snapshotted before anything is cleared, so a failure can restore it.
        /// </summary>
        public void UpdateProfile(SyncProfile oldProfile, ProfileConfigurationRequest profileConfiguration, CancellationToken cancellationToken)
        {
            var newSyncProfile = syncProfileFactory.Create(oldProfile.Guid);
            newSyncProfile.CopyFrom(oldProfile);

            // Read before ClearProfile runs, because usersService.Clear deletes these rows.
            // GetAllStoredUserMappings materialises them with ToArray at this point.
            var storedUserMappings = GetAllStoredUserMappings(oldProfile);
            // The snapshot is an ordinary ProfileConfiguration, so the rollback path can feed it
            // to PopulateDataInSyncProfile in the same way as a request.
            var profileConfig = profileConfigurationMapper.Map(oldProfile, false);
            profileConfig.Users = usersMappingMapper.Map(storedUserMappings, oldProfile);

            try
            {
                // Removes the old mappings, users, filters and links before the new settings and
                // areas are written onto the same Guid.
                ClearProfile(oldProfile);
                SetBasicSettings(newSyncProfile, profileConfiguration);
                syncProfileService.Save(newSyncProfile);

                PopulateDataInSyncProfile(newSyncProfile, profileConfiguration, cancellationToken);
            }
            catch
            {
                // Rollback clears whatever the new profile had partly received, saves the old
                // object back and repopulates it from the snapshot. If one of these calls throws,
                // that exception propagates instead of the original one.
                ClearProfile(newSyncProfile);

                //restore old profile
                syncProfileService.Save(oldProfile);
                PopulateDataInSyncProfile(oldProfile, profileConfig, cancellationToken);

                throw;
            }
        }

        /// <summary>
        /// A null Jira or TFS credentials block leaves that side's stored credentials unchanged.
        /// Save runs even when both blocks are null.
        /// </summary>
        public void UpdateConnectionCredentials(
            SyncProfile syncProfile,
            UpdateConnectionsCredentialsRequest updateRequest)
        {
            if (updateRequest.JiraConnectionCredentials != null)
            {
                SetJiraCredentials(
                    syncProfile,
                    updateRequest.JiraConnectionCredentials.User,
                    updateRequest.JiraConnectionCredentials.Password);
            }

            if (updateRequest.TfsConnectionCredentials != null)
            {
                SetTfsCredentials(
                    syncProfile,
                    updateRequest.TfsConnectionCredentials.User,
                    updateRequest.TfsConnectionCredentials.Password);
            }

            syncProfileService.Save(syncProfile);
        }

        /// <summary>
        /// Shared by the update path and its rollback. It removes field mappings and user mappings,
        /// saves the profile, then clears the filter and links.
        /// </summary>
        private void ClearProfile(SyncProfile syncProfile)
        {
            syncProfileService.RemoveAllMappings(syncProfile);
            usersService.Clear(syncProfile);
            syncProfileService.Save(syncProfile);
            filterService.Clear(syncProfile);
            linksService.Clear(syncProfile);
        }

        /// <summary>
        /// Takes the base ProfileConfiguration so it accepts both an incoming request and the
        /// snapshot built in UpdateProfile. Only item types, fields, statuses and subtasks receive
        /// the cancellation token.
        /// </summary>
        private void PopulateDataInSyncProfile(SyncProfile syncProfile, ProfileConfiguration profileConfiguration, CancellationToken cancellationToken)
        {
            itemTypesService.SetUpInProfile(syncProfile, profileConfiguration.ItemTypes, cancellationToken);
            fieldsService.SetUpInProfile(syncProfile, profileConfiguration.Fields, cancellationToken);
            statusesService.SetUpInProfile(syncProfile, profileConfiguration.Statuses, cancellationToken);
            linksService.SetUpInProfile(syncProfile, profileConfiguration.Links);
            subtasksService.SetUpInProfile(syncProfile, profileConfiguration.Subtasks, cancellationToken);
            usersService.SetUpInProfile(syncProfile, profileConfiguration.Users);
            filterService.SetUpInProfile(syncProfile, profileConfiguration.QueryFilter);
            hierarchyService.SetUpInProfile(syncProfile, profileConfiguration.Hierarchy);
        }

        /// <summary>
        /// Copies the top-level request values onto the profile, casting the request's enums to the
        /// profile's int columns. The Jira and TFS configuration blocks are dereferenced without
        /// checks, so both must be present.
        /// </summary>
        private void SetBasicSettings(SyncProfile syncProfile, ProfileConfigurationRequest profileConfiguration)
        {
            SetJiraInstance(syncProfile, profileConfiguration);
            SetTfsInstance(syncProfile, profileConfiguration);

            syncProfile.State = (SyncProfileState)profileConfiguration.State;
            syncProfile.Name = profileConfiguration.Name;
            syncProfile.SyncDirection = (int)profileConfiguration.SyncDirection;
            syncProfile.SyncInterval = profileConfiguration.SyncInterval;
            syncProfile.TfsJiraCustomFieldName = profileConfiguration.CustomTfsFieldNameForJiraIssueKey;
            syncProfile.JiraTfsCustomFieldId = profileConfiguration.CustomJiraFieldIdForTfsWorkItemId;
            syncProfile.CommentSyncDirection = (int)profileConfiguration.CommentsSynchronizationDirection;
            syncProfile.AttachmentMappingMode = (int)profileConfiguration.AttachmentsSynchronizationDirection;
            syncProfile.RemoteLinksMappingMode = (int)profileConfiguration.HyperLinksSynchronizationDirection;
            // The mapper is called with false as its second argument. SubtasksService later
            // reloads this value from the stored row and copies it back onto the object.
            syncProfile.SubtaskSyncDirection = synchronizationDirectionWithDoNotSyncMapper.MapSynchronizationDirectionDtoToInternalModel(profileConfiguration.SubtaskSynchronizationDirection, false);
            // TFS history is used only when no custom TFS field for the Jira key is given. For
            // example, null or "" gives true, and any non-empty name gives false.
            syncProfile.UseTfsHistory = profileConfiguration.CustomTfsFieldNameForJiraIssueKey.IsNullOrEmpty();
            // Every profile set up here gets the Subtasks wizard tab as its step. Its Jira project
            // type is reset to Unknown.
            syncProfile.ProfileWizardStep = (int)Tfs4jira2.Synchronization.Model.SynchronizerConstants.WizardTabKey.Subtasks;
            syncProfile.JiraProjectType = JiraProjectType.Unknown;
            syncProfile.DisabledReason = profileConfiguration.DisabledReason;

            // Runs last, after all profile fields above have been assigned.
            activeDirectoryProfileConfigurationService.SetUpInProfile(syncProfile, profileConfiguration.ActiveDirectoryConfiguration);
        }

        /// <summary>
        /// IsCloud drives two fields together: true gives JiraVersion "CLOUD" and OnDemandJira
        /// true, false gives null and false. OnDemandJira later decides whether UsersService stores
        /// Jira account ids or usernames.
        /// </summary>
        private void SetJiraInstance(SyncProfile syncProfile, ProfileConfigurationRequest profileConfiguration)
        {
            SetJiraCredentials(syncProfile, profileConfiguration.JiraConfiguration.User, profileConfiguration.JiraConfiguration.Password);
            syncProfile.JiraUrl = profileConfiguration.JiraConfiguration.Url;
            syncProfile.JiraProject = profileConfiguration.JiraConfiguration.Project;
            syncProfile.JiraVersion = profileConfiguration.JiraConfiguration.IsCloud ? "CLOUD" : null;
            syncProfile.OnDemandJira = profileConfiguration.JiraConfiguration.IsCloud;
        }

        private void SetJiraCredentials(
            SyncProfile syncProfile, 
            string user, 
            string password)
        {
            syncProfile.JiraUser = user;
            syncProfile.JiraPassword = password;
        }

        /// <summary>
        /// Mirrors SetJiraInstance for TFS, with IsCloud setting TfsVersion to "CLOUD" and
        /// HostedTfs to true.
        /// </summary>
        private void SetTfsInstance(SyncProfile syncProfile, ProfileConfigurationRequest profileConfiguration)
        {
            SetTfsCredentials(syncProfile, profileConfiguration.TfsConfiguration.User, profileConfiguration.TfsConfiguration.Password);
            syncProfile.TfsProject = profileConfiguration.TfsConfiguration.Project;
            syncProfile.TfsCollection = profileConfiguration.TfsConfiguration.CollectionId;
            syncProfile.TfsUrl = profileConfiguration.TfsConfiguration.Url;
            syncProfile.TfsDomain = profileConfiguration.TfsConfiguration.Domain;
            syncProfile.TfsVersion = profileConfiguration.TfsConfiguration.IsCloud ? "CLOUD" : null;
            syncProfile.HostedTfs = profileConfiguration.TfsConfiguration.IsCloud;
        }

        private void SetTfsCredentials(
            SyncProfile syncProfile,
            string user,
            string password)
        {
            syncProfile.TfsUser = user;
            syncProfile.TfsPassword = password;
        }

        /// <summary>
        /// Loads every user mapping under the profile's mapping configuration id, converted with
        /// Convert.ToInt32, into an array.
        /// </summary>
        private IReadOnlyCollection<Domain.Entity.UserMapping> GetAllStoredUserMappings(SyncProfile profile)
        {
            return userMapRepository.GetAll(Convert.ToInt32(profile.UserMappingsConfigurationId)).ToArray();
        }
    }

    /// <summary>
    /// Maintains the single field mapping between the Jira status pseudo-field and TFS
    /// System.State.
    /// </summary>
    public class StatusesService : IStatusesService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly ISynchronizationDirectionMapper synchronizationDirectionMapper;

        public StatusesService(ISyncProfileService syncProfileService, ISynchronizationDirectionMapper synchronizationDirectionMapper)
        {
            this.syncProfileService = syncProfileService;
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
        }

        /// <summary>
        /// Rebuilds the status mapping from scratch. Each value pair is added with true as the last
        /// argument. A pair marked IsPrimary is then set as the mapping's default value mapping by
        /// the id just returned. With no MappingConfiguration, only the bare mapping with default
        /// mode and direction is created.
        /// </summary>
        public void SetUpInProfile(SyncProfile syncProfile, StatusMapping statusesMapping, CancellationToken cancellationToken)
        {
            Clear(syncProfile);

            var statusMapping = syncProfileService.AddMapping(syncProfile, "###TFS4JIRA###.JIRA.Status", "System.State", cancellationToken);
            SetUpModeAndDirection(syncProfile, statusMapping, statusesMapping);
            statusesMapping.MappingConfiguration?.Mapping.ForEach(mapping =>
            {
                var valueMapping = syncProfileService.AddValueMappingToMapping(syncProfile, statusMapping, mapping.JiraValue, mapping.TfsValue, true);
                if (mapping.IsPrimary)
                {
                    syncProfileService.SetDefaultValueMapping(syncProfile, statusMapping, valueMapping.Id);
                }
            });

            // The Jira-side default goes through SetMappingTfsDefault and the TFS-side default
            // through SetMappingJiraDefault. SubtasksService pairs them the same way. A null
            // configuration or a null converted value skips the call.
            var jiraDefaultValue = statusesMapping.MappingConfiguration?.JiraDefaultActionOrValue.GetInternalModelCastedActionOrValue();
            if (jiraDefaultValue != null)
            {
                syncProfileService.SetMappingTfsDefault(syncProfile, statusMapping, jiraDefaultValue);
            }

            var tfsDefault = statusesMapping.MappingConfiguration?.TfsDefaultActionOrValue.GetInternalModelCastedActionOrValue();
            if (tfsDefault != null)
            {
                syncProfileService.SetMappingJiraDefault(syncProfile, statusMapping, tfsDefault);
            }
        }

        /// <summary>
        /// Re-reads the stored profile by Guid so the lookup sees persisted mappings rather than
        /// the caller's object. It removes the first mapping whose JiraField is the status key. If
        /// there is none, nothing happens.
        /// </summary>
        private void Clear(SyncProfile syncProfile)
        {
            var profile = syncProfileService.Get(syncProfile.Guid);
            var fieldMapping = profile.FieldMappings.Find(m => m.JiraField == "###TFS4JIRA###.JIRA.Status");
            if (fieldMapping == null)
            {
                return;
            }

            syncProfileService.RemoveMapping(profile, fieldMapping.Id);
        }

        /// <summary>
        /// Without a MappingConfiguration, the mode falls back to FieldMapping.DEFAULT_MAPPING_MODE
        /// and MapOnlyOnCreation is taken as false.
        /// </summary>
        private void SetUpModeAndDirection(SyncProfile syncProfile, FieldMapping statusesMapping, StatusMapping statusesMappingDto)
        {
            var mode = statusesMappingDto.MappingConfiguration?.MappingMode ?? FieldMapping.DEFAULT_MAPPING_MODE;
            syncProfileService.SetMappingMode(syncProfile, statusesMapping, mode);
            syncProfileService.SetMappingDirection(syncProfile, statusesMapping,
                synchronizationDirectionMapper.MapSynchronizationDirectionDtoToInternalModel(
                    statusesMappingDto.Direction,
                    statusesMappingDto.MappingConfiguration?.MapOnlyOnCreation ?? false));
        }
    }

    /// <summary>
    /// Maintains the field mapping between Jira subtask issue types and TFS work item types, and
    /// the link type used for subtasks.
    /// </summary>
    public class SubtasksService : ISubtasksService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly SynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper;

        public SubtasksService(
            ISyncProfileService syncProfileService,
            SynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper)
        {
            this.syncProfileService = syncProfileService;
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
        }

        /// <summary>
        /// A null DTO still removes the existing subtask mapping and then stops, leaving the stored
        /// link type as it was. Value pairs are added with false as the last argument, and no
        /// default value mapping is chosen among them.
        /// </summary>
        public void SetUpInProfile(SyncProfile syncProfile, SubtaskMapping subtasksMappingDto, CancellationToken cancellationToken)
        {
            Clear(syncProfile);
            if (subtasksMappingDto == null)
            {
                return;
            }
            var subtasksMapping = syncProfileService.AddMapping(syncProfile, "###TFS4JIRA###.JIRA.subtask.issuetype", "###TFS4JIRA###.JIRA.subtask.System.WorkItemType", cancellationToken);
            SetUpModeAndDirection(syncProfile, subtasksMapping, subtasksMappingDto);
            subtasksMappingDto.MappingConfiguration?.Mapping.ForEach(mapping =>
                syncProfileService.AddValueMappingToMapping(
                    syncProfile,
                    subtasksMapping,
                    mapping.JiraValue,
                    mapping.TfsValue,
                    false));

            var jiraDefaultValue = subtasksMappingDto.MappingConfiguration?.JiraDefaultActionOrValue.GetInternalModelCastedActionOrValue();
            if (jiraDefaultValue != null)
            {
                syncProfileService.SetMappingTfsDefault(syncProfile, subtasksMapping, jiraDefaultValue);
            }

            var tfsDefaultValue = subtasksMappingDto.MappingConfiguration?.TfsDefaultActionOrValue.GetInternalModelCastedActionOrValue();
            if (tfsDefaultValue != null)
            {
                syncProfileService.SetMappingJiraDefault(syncProfile, subtasksMapping, tfsDefaultValue);
            }

            // Uses its own database context to write the link type onto the stored row. It then
            // copies that value and the stored SubtaskSyncDirection onto the caller's object, so
            // the object matches the row. First throws if no row has this Guid.
            using (var context = DbContextProvider.GetContext())
            {
                var profile = context.Profiles.First(p => p.Guid == syncProfile.Guid);
                profile.TfsLinkTypeForSubtasks = subtasksMappingDto.TfsLinkTypeForSubtasks;
                syncProfile.TfsLinkTypeForSubtasks = profile.TfsLinkTypeForSubtasks;

                syncProfile.SubtaskSyncDirection = profile.SubtaskSyncDirection;

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Same lookup-and-remove as StatusesService.Clear, keyed on the Jira subtask issue type
        /// field.
        /// </summary>
        private void Clear(SyncProfile syncProfile)
        {
            var profile = syncProfileService.Get(syncProfile.Guid);
            var fieldMapping = profile.FieldMappings.Find(m => m.JiraField == "###TFS4JIRA###.JIRA.subtask.issuetype");
            if (fieldMapping == null)
            {
                return;
            }

            syncProfileService.RemoveMapping(profile, fieldMapping.Id);
        }

        /// <summary>
        /// Direction comes from the do-not-sync-aware mapper, always with false as its second
        /// argument. The mode defaults as it does for statuses.
        /// </summary>
        private void SetUpModeAndDirection(SyncProfile syncProfile, FieldMapping subtasksMapping, SubtaskMapping subtasksMappingDto)
        {
            var mode = subtasksMappingDto.MappingConfiguration?.MappingMode ?? FieldMapping.DEFAULT_MAPPING_MODE;
            syncProfileService.SetMappingMode(syncProfile, subtasksMapping, mode);
            syncProfileService.SetMappingDirection(syncProfile, subtasksMapping,
                synchronizationDirectionMapper.MapSynchronizationDirectionDtoToInternalModel(subtasksMappingDto.Direction, false));
        }
    }

    /// <summary>
    /// Owns a profile's user mappings: the configuration record holding default users, plus one row
    /// per mapped TFS/Jira user pair.
    /// </summary>
    public class UsersService : IUsersService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly Tfs4jira2.Services.UserProviders.IJiraUsersProvider jiraUsersProvider;
        private readonly IUserMappingRepository userMapRepository;
        private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;

        public UsersService(ISyncProfileService syncProfileService, Tfs4jira2.Services.UserProviders.IJiraUsersProvider jiraUsersProvider, IUserMappingRepository userMapRepository, UserMappingsConfigurationRepository userMappingsConfigurationRepository)
        {
            this.syncProfileService = syncProfileService;
            this.jiraUsersProvider = jiraUsersProvider;
            this.userMapRepository = userMapRepository;
            this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;
        }

        /// <summary>
        /// Clears existing rows first. The mapping configuration is reused, or created for the
        /// Guid, even when users is null, in which case no defaults or rows are written.
        /// </summary>
        public void SetUpInProfile(SyncProfile syncProfile, UsersMapping users)
        {
            Clear(syncProfile);

            var userMappingsConfiguration = syncProfile.UserMappingsConfiguration ?? userMappingsConfigurationRepository.CreateNewConfigurationForSyncProfile(syncProfile.Guid);

            if (users == null)
            {
                return;
            }

            // One provider call fetches the Jira users that the default and every mapping look up
            // display names from.
            var jiraUsers = jiraUsersProvider.GetUsersForProfile(new SynchronizationProfile(syncProfile));
            var jiraDefaultUser = users.JiraDefaultActionOrUser?.GetInternalModelCastedActionOrValue();
            var tfsDefaultUser = users.TfsDefaultActionOrUser?.GetInternalModelCastedActionOrValue();

            // The same raw Jira default is written as both username and account id, because the
            // request does not say which kind of identifier it holds.
            userMappingsConfiguration.DefaultTfsUserDisplayName = tfsDefaultUser;
            userMappingsConfiguration.DefaultJiraUsername = jiraDefaultUser;
            userMappingsConfiguration.DefaultJiraAccountId = jiraDefaultUser;

            // Find returns an option of the first user matching by account id or username, and
            // Fold unwraps it. With a match whose DisplayName has a value, that name is used;
            // otherwise the raw identifier is kept. For example, default "u1" matching a user
            // named "User One" gives "User One", and no match gives "u1".
            userMappingsConfiguration.DefaultJiraDisplayName = jiraUsers
                .Find(user => user.AccountId == jiraDefaultUser || user.UserName == jiraDefaultUser)
                .Fold(jiraDefaultUser, (state, userInfo) => userInfo.DisplayName.Fold(jiraDefaultUser, (_, name) => name));

            // The configuration is saved before CreateMappings, which stores each row under its
            // Id.
            userMappingsConfigurationRepository.Save(userMappingsConfiguration);

            CreateMappings(syncProfile, users, userMappingsConfiguration, jiraUsers);
        }

        /// <summary>
        /// Deletes every mapping row of the profile's configuration one by one, keeping the
        /// configuration itself. A profile without a configuration is left untouched.
        /// </summary>
        public void Clear(SyncProfile syncProfile)
        {
            if (syncProfile.UserMappingsConfiguration == null)
            {
                return;
            }

            userMapRepository.GetAll(syncProfile.UserMappingsConfiguration.Id).ForEach(mapping => userMapRepository.Delete(mapping.Id));
        }

        /// <summary>
        /// A null Mapping list adds no rows. Each pair's Jira display name is resolved in the same
        /// way as the default user.
        /// </summary>
        private void CreateMappings(SyncProfile syncProfile, UsersMapping users, UserMappingsConfiguration userMappingsConfiguration, IList<JiraUserInfo> jiraUsersInfos)
        {
            if (users.Mapping == null)
            {
                return;
            }

            users.Mapping.ForEach(mapping =>
            {
                var userMapping = new Domain.Entity.UserMapping
                {
                    UserMappingsConfiguration = userMappingsConfiguration,
                    TfsUserDisplayName = mapping.TfsUser,
                    JiraDisplayName = jiraUsersInfos
                        .Find(user => user.AccountId == mapping.JiraUser || user.UserName == mapping.JiraUser)
                        .Fold(mapping.JiraUser, (state, userInfo) => userInfo.DisplayName.Fold(mapping.JiraUser, (_, name) => name)),
                };

                // On-demand (cloud) Jira profiles keep the Jira identifier as an account id;
                // others keep it as a username. Only one of the two fields is set per row.
                if (syncProfile.OnDemandJira)
                {
                    userMapping.JiraAccountId = mapping.JiraUser;
                }
                else
                {
                    userMapping.JiraUsername = mapping.JiraUser;
                }

                userMapRepository.Save(userMappingsConfiguration.Id, userMapping);
            });
        }
    }
}
