/*
 * Exposes an HTTP API for one synchronization profile's pairing of Jira users with TFS users. It
 * lists stored pairs, finds candidates on both sides, and saves or deletes pairs. It can also pair
 * users automatically by email and reads and writes the default pair used for unmapped users. Most
 * actions first load the profile by GUID and check that it has a user mapping configuration, then
 * read and write through the repositories. Each profile stores a Jira user under one of two keys:
 * the account id when OnDemandJira is set, otherwise the username. Every method picks the key by
 * that flag.
 */
#region

using LanguageExt.UnsafeValueAccess;
using log4net;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.DTO;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.MappingStrategies;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.DiscoverVersion;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.Tfs;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Http;

#endregion

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.UserMapping
{
    /// <summary>
    /// Every route below is relative to this prefix, so actions that take profileGuid receive it
    /// from the URL segment.
    /// </summary>
    [RoutePrefix("api/profiles/{profileGuid}/mappings/users")]
    [ExceptionLoggingFilter]
    public class UserMappingsController : ApiController
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserMappingsController));
        /// <summary>
        /// Upper bound for the self-hosted Jira versions on which bulk mapping by email is offered;
        /// the bound itself counts as supported.
        /// </summary>
        private static readonly Version JIRA_8_20_6_VERSION = new Version("8.20.6");

        /// <summary>
        /// The TFS provider factory and version discoverer are rejected when null. The other
        /// dependencies are stored as given, so a null one only fails when an action first uses it.
        /// </summary>
        public UserMappingsController(ISyncProfileService syncProfileService, UserMappingsConfigurationRepository userMapConfigurationRepository,
            UserMappingRepository userMapRepository, JiraUsersProvider jiraUsersProvider, TfsUsersProviderFactory tfsUsersProviderFactory,
            UserEmailMappingStrategy userEmailMappingStrategy, IVersionDiscover versionDiscover)
        {
            this.syncProfileService = syncProfileService;
            this.userMapConfigurationRepository = userMapConfigurationRepository;
            this.userMapRepository = userMapRepository;
            this.jiraUsersProvider = jiraUsersProvider;
            this.tfsUsersProviderFactory = tfsUsersProviderFactory ?? throw new ArgumentNullException(nameof(tfsUsersProviderFactory));
            this.userEmailMappingStrategy = userEmailMappingStrategy;
            this.versionDiscover = versionDiscover ?? throw new ArgumentNullException(nameof(versionDiscover));

            // The mapping service is built per controller instance around the email strategy;
            // AttemptMapUsersByEmail sets the same strategy again before use.
            usersMappingService = new UsersMappingService(userEmailMappingStrategy);

            // Keys are the sentinel values that can be stored as a default user; values are the
            // labels CreateDefaultValuesResponse shows for them instead of a display name.
            var specialValues = new List<KeyValuePair<string, string>>();
            specialValues.Add("-error-", RAISE_ERROR_LABEL);
            specialValues.Add("-empty-", EMPTY_VALUE_LABEL);
            this.specialValues = new ReadOnlyCollection<KeyValuePair<string, string>>(specialValues);
        }

        /// <summary>
        /// Loads everything the mapping screen needs in one call: stored pairs, Jira users not yet
        /// paired, all TFS users, and whether bulk email mapping is offered.
        /// </summary>
        [HttpGet]
        [Route]
        public UsersMappingInitialData NewGetUsersMappings(Guid profileGuid, CancellationToken cancellationToken)
        {
            var profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);
            var isBulkMappingAvailable = IsBulkMappingByEmailAvailableForJira(profile);
            var userMappings = GetAllStoredUserMappings(profile);
            // An empty query asks the Jira provider for users without a search term.
            var jiraUsersMatchingQuery = FetchJiraUsersMatchingQuery(profile, string.Empty);
            // Jira users whose key already appears in a stored pair are dropped, so the list
            // offers only unpaired users.
            var notMappedJiraUsers = RemoveMappedJiraUsers(jiraUsersMatchingQuery, userMappings);
            var availableTfsUsers = FindAllAvailableTfsUsers(profile, cancellationToken);

            return new UsersMappingInitialData(userMappings, notMappedJiraUsers, availableTfsUsers, isBulkMappingAvailable);
        }

        [HttpGet]
        [Route("jira/{query?}/{filterMappedUsers?}")]
        public IReadOnlyCollection<UserToMap> GetJiraUsers(Guid profileGuid, string query = "", bool filterMappedUsers = false)
        {
            var profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            var jiraUsers = FetchJiraUsersMatchingQuery(profile, query);

            if (filterMappedUsers)
            {
                return FilterMappedJiraUsers(jiraUsers, profile);
            }
            else
            {
                return jiraUsers;
            }
        }

        [HttpPost]
        [Route]
        public UserMappingResponse AddUserMapping(Guid profileGuid, UserMappingRequest mappingRequest)
        {
            var profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            var mapping = CreateUserMappingOnRequest(mappingRequest, profile);
            var savedMapping = userMapRepository.Save(Convert.ToInt32(profile.UserMappingsConfigurationId), mapping);

            var response = new UserMappingResponse(savedMapping.Id,
                new UserToMap((profile.OnDemandJira ? savedMapping.JiraAccountId : savedMapping.JiraUsername), savedMapping.JiraDisplayName),
                new UserToMap(savedMapping.TfsUserDisplayName, savedMapping.TfsUserDisplayName));
            return response;
        }

        [HttpPost]
        [Route("attempt-map-by-email")]
        public AllUsersMappedByEmail AttemptMapUsersByEmail(Guid profileGuid, CancellationToken cancellationToken)
        {
            usersMappingService.SetMappingStrategy(userEmailMappingStrategy);

            var profile = syncProfileService.Get(profileGuid);
            var jiraAvailableUsers = FindAllAvailableJiraUsers(profile);
            var tfsAvailableUsers = FindAllAvailableTfsUsers(profile, cancellationToken);
            var userMappings = GetAllStoredUserMappings(profile);

            // The stored pairs are passed in as well as both user lists, which the service takes
            // together when proposing new pairs.
            var usersForCreatedMapping = this.usersMappingService.MapUsers(jiraAvailableUsers.AsEnumerable(), tfsAvailableUsers, userMappings);

            var mappedUserCount = 0;
            foreach (UserMappingRequest mapRequest in usersForCreatedMapping)
            {
                // A failed save is logged and skipped so one bad pair does not stop the rest.
                // mappedUserCount therefore counts successful saves only, not proposals.
                try
                {
                    var mapping = CreateUserMappingOnRequest(mapRequest, profile);
                    userMapRepository.Save(Convert.ToInt32(profile.UserMappingsConfigurationId), mapping);
                    mappedUserCount++;
                }
                catch (Exception e)
                {
                    Log.Warn($"Failed to save user pair: JIRA: {mapRequest.JiraUserToMap.DisplayName} TFS:{mapRequest.TfsUserToMap.Email}. Attempt to pairing next users by emails continued.", e);
                }
            }
            // Stored pairs are read again after the loop so the response includes the pairs just
            // saved.
            return new AllUsersMappedByEmail(GetAllStoredUserMappings(profile), tfsAvailableUsers, jiraAvailableUsers, mappedUserCount);
        }

        [HttpDelete]
        [Route("{userMappingId}")]
        public bool DeleteMapping(int userMappingId)
        {
            return userMapRepository.Delete(userMappingId);
        }

        [HttpGet]
        [Route("defaults")]
        public object GetDefaultValues(Guid profileGuid)
        {
            var profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            var userMappingConfigration = userMapConfigurationRepository.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));

            return new
            {
                DefaultValues = CreateDefaultValuesResponse(profile, userMappingConfigration),
                SpecialValues = specialValues
            };
        }

        [HttpPut]
        [Route("defaults")]
        public void UpdateUserMappingConfigurationDefaults(Guid profileGuid, UserMappingRequest parameters)
        {
            var profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            var userMappingConfiguration = userMapConfigurationRepository.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));

            userMappingConfiguration.DefaultTfsUserDisplayName = parameters.TfsUserToMap.Key;
            userMappingConfiguration.DefaultJiraDisplayName = parameters.JiraUserToMap.DisplayName;
            if (profile.OnDemandJira)
            {
                userMappingConfiguration.DefaultJiraAccountId = parameters.JiraUserToMap.Key;
                userMappingConfiguration.DefaultJiraUsername = string.Empty;
            }
            else
            {
                userMappingConfiguration.DefaultJiraUsername = parameters.JiraUserToMap.Key;
                userMappingConfiguration.DefaultJiraAccountId = string.Empty;
            }

            userMapConfigurationRepository.Save(userMappingConfiguration);
        }

        /// <summary>
        /// Translates a request into an unsaved mapping entity. The request's Jira key goes to
        /// JiraAccountId or JiraUsername by profile type, and the TFS key is stored as the TFS
        /// display name.
        /// </summary>
        private ZaldaLor.Synchronizer.Domain.Entity.UserMapping CreateUserMappingOnRequest(UserMappingRequest parameters, SyncProfile profile)
        {
            var mapping = new ZaldaLor.Synchronizer.Domain.Entity.UserMapping
            {
                UserMappingsConfiguration = profile.UserMappingsConfiguration,
                TfsUserDisplayName = parameters.TfsUserToMap.Key,
                JiraDisplayName = parameters.JiraUserToMap.DisplayName
            };
            if (profile.OnDemandJira)
            {
                mapping.JiraAccountId = parameters.JiraUserToMap.Key;
            }
            else
            {
                mapping.JiraUsername = parameters.JiraUserToMap.Key;
            }

            return mapping;
        }

        /// <summary>
        /// Reads stored pairs for the profile and shapes them like AddUserMapping responses, using
        /// the Jira key that matches the profile type.
        /// </summary>
        private IReadOnlyCollection<UserMappingResponse> GetAllStoredUserMappings(SyncProfile profile)
        {
            return userMapRepository.GetAll(Convert.ToInt32(profile.UserMappingsConfigurationId))
                .Select(dbMapping =>
                    new UserMappingResponse(dbMapping.Id,
                        new UserToMap(profile.OnDemandJira ? dbMapping.JiraAccountId : dbMapping.JiraUsername, 
                            dbMapping.JiraDisplayName),
                        new UserToMap(dbMapping.TfsUserDisplayName, dbMapping.TfsUserDisplayName)))
                .ToArray();
        }

        /// <summary>
        /// The factory picks the TFS user provider for the profile, and the token is handed on so a
        /// long listing can be cancelled.
        /// </summary>
        private IReadOnlyCollection<UserToMap> FindAllAvailableTfsUsers(SyncProfile profile, CancellationToken cancellationToken)
        {
            var usersProvider = this.tfsUsersProviderFactory.CreateUsersProvider((SynchronizationProfile)profile);
            return usersProvider.GetAllAvailableUsers((SynchronizationProfile)profile, cancellationToken).ToArray();
        }

        /// <summary>
        /// Returns every Jira user the provider knows for the profile, with email, as input for
        /// email pairing. The Option-valued fields are unwrapped without a presence check.
        /// </summary>
        private IReadOnlyCollection<UserToMap> FindAllAvailableJiraUsers(SyncProfile profile)
        {
            return this.jiraUsersProvider.GetUsersForProfile(synchronizationProfile: new SynchronizationProfile(profile))
                .Select(jiraUserInfo => new UserToMap(
                    profile.OnDemandJira ? jiraUserInfo.AccountId.ValueUnsafe() : jiraUserInfo.UserName.ValueUnsafe(),
                    jiraUserInfo.DisplayName.ValueUnsafe(), jiraUserInfo.Email.ValueUnsafe()))
                .ToArray();
        }

        /// <summary>
        /// Same projection as FindAllAvailableJiraUsers but limited to users matching the query.
        /// </summary>
        private IReadOnlyCollection<UserToMap> FetchJiraUsersMatchingQuery(SyncProfile profile, string query)
        {
            var syncProfile = new SynchronizationProfile(profile);
            return this.jiraUsersProvider.FetchUsersMatchingQuery(synchronizationProfile: syncProfile, query: query)
                .Select(jiraUserInfo => new UserToMap(
                    profile.OnDemandJira ? jiraUserInfo.AccountId.ValueUnsafe() : jiraUserInfo.UserName.ValueUnsafe(),
                    jiraUserInfo.DisplayName.ValueUnsafe(), jiraUserInfo.Email.ValueUnsafe()))
                .ToArray();
        }

        /// <summary>
        /// Builds the default pair for display. A key that is a sentinel gets its special label.
        /// For example "-error-" shows "Raise error" and "-empty-" shows "Empty value". Any other
        /// key, such as "user1", falls back through ?? to the stored display name.
        /// </summary>
        private UserMappingResponse CreateDefaultValuesResponse(SyncProfile profile, UserMappingsConfiguration userMappingsConfiguration)
        {
            var jiraKey = TakeDefaultJiraUserKey(profile, userMappingsConfiguration);
            var tfsKey = TakeDefaultTfsUserKey(userMappingsConfiguration);

            var parameters = new UserMappingResponse(0,
                new UserToMap(jiraKey, specialValues.Find(sv => sv.Key.Equals(jiraKey)).Value().Value ?? userMappingsConfiguration.DefaultJiraDisplayName),
                new UserToMap(tfsKey, specialValues.Find(sv => sv.Key.Equals(tfsKey)).Value().Value ?? userMappingsConfiguration.DefaultTfsUserDisplayName));
            return parameters;
        }

        /// <summary>
        /// A missing or empty default TFS name is reported as the "-error-" sentinel, so the client
        /// always receives a key.
        /// </summary>
        private string TakeDefaultTfsUserKey(UserMappingsConfiguration userMappingConfiguration)
        {
            var key = userMappingConfiguration.DefaultTfsUserDisplayName;
            if (string.IsNullOrEmpty(key))
            {
                key = ERROR_VALUE;
            }

            return key;
        }

        /// <summary>
        /// Picks the account id or username by profile type. If that value is null or empty, e.g.
        /// an on-demand profile with no DefaultJiraAccountId, the key becomes "-error-".
        /// </summary>
        private string TakeDefaultJiraUserKey(SyncProfile profile, UserMappingsConfiguration userMappingConfiguration)
        {
            var key = profile.OnDemandJira ? userMappingConfiguration.DefaultJiraAccountId : userMappingConfiguration.DefaultJiraUsername;
            if (string.IsNullOrEmpty(key))
            {
                key = ERROR_VALUE;
            }

            return key;
        }

        /// <summary>
        /// Precondition for actions that use the configuration id. Both failures surface as 400 Bad
        /// Request, and after this check Convert.ToInt32 on the id receives a value.
        /// </summary>
        private void AssertProfileAndUserConfigurationExists(SyncProfile syncProfile, Guid profileGuid)
        {
            if (syncProfile == null)
                throw new HttpException(HttpStatusCode.BadRequest, $"No profile for {profileGuid} GUID.");

            if (!syncProfile.UserMappingsConfigurationId.HasValue)
                throw new HttpException(HttpStatusCode.BadRequest, $"Profile {syncProfile.Name} have no User Mapping Configuration.");
        }

        private IReadOnlyCollection<UserToMap> FilterMappedJiraUsers(IReadOnlyCollection<UserToMap> jiraUsers, SyncProfile profile)
        {
            var userMappings = GetAllStoredUserMappings(profile);
            return RemoveMappedJiraUsers(jiraUsers, userMappings);
        }

        /// <summary>
        /// On-demand Jira always allows bulk email mapping. Self-hosted Jira allows it only when
        /// its version parses and is at most 8.20.6: 8.20.6 gives true, 9.0.0 false, and an
        /// unparseable version false with a warning.
        /// </summary>
        private bool IsBulkMappingByEmailAvailableForJira(SyncProfile syncProfile)
        {
            if (syncProfile.OnDemandJira)
            {
                return true;
            }

            var jiraProfileVersion = this.versionDiscover.FetchJiraVersion(syncProfile);
            if (!jiraProfileVersion.IsValid())
            {
                Log.Warn($"Jira Version is invalid: {jiraProfileVersion.Version} Marking bulk mapping as unavailable");
                return false;
            }

            return jiraProfileVersion.ToSystemVersion() <= JIRA_8_20_6_VERSION;
        }

        /// <summary>
        /// Drops each Jira user whose key equals the Jira key of any stored pair. With pairs keyed
        /// "a" and "b", users "a", "c" yield just "c". The match is exact string equality, so keys
        /// differing only in case are both kept.
        /// </summary>
        private IReadOnlyCollection<UserToMap> RemoveMappedJiraUsers(IReadOnlyCollection<UserToMap> jiraUsers, IReadOnlyCollection<UserMappingResponse> userMappings)
        {
            var mappedJiraUsersKeys = userMappings.Map(mapping => mapping.JiraUserToMap.Key);

            return jiraUsers.Filter(user => !mappedJiraUsersKeys.Contains(user.Key)).ToList();
        }

        #region Readonly variables

        private readonly ISyncProfileService syncProfileService;
        private readonly UserMappingsConfigurationRepository userMapConfigurationRepository;
        private readonly UserMappingRepository userMapRepository;
        private readonly JiraUsersProvider jiraUsersProvider;
        private readonly TfsUsersProviderFactory tfsUsersProviderFactory;
        /// <summary>
        /// Built once in the constructor as a read-only wrapper and shared by GetDefaultValues and
        /// CreateDefaultValuesResponse.
        /// </summary>
        private readonly IList<KeyValuePair<string, string>> specialValues;
        /// <summary>
        /// Holds the mapping strategy as state on this instance; AttemptMapUsersByEmail sets it
        /// before each bulk pairing.
        /// </summary>
        private readonly IUsersMappingService usersMappingService;
        private readonly UserEmailMappingStrategy userEmailMappingStrategy;
        private readonly IVersionDiscover versionDiscover;

        #endregion

        #region Constants

        private const string EMPTY_VALUE_LABEL = "Empty value";

        private const string RAISE_ERROR_LABEL = "Raise error";

        /// <summary>
        /// Must equal the "-error-" key registered in specialValues, so an empty default resolves
        /// to the "Raise error" label.
        /// </summary>
        private const string ERROR_VALUE = "-error-";

        #endregion
    }
}
