/*
 * Serves the user mapping settings of a synchronization profile under
 * api/profiles/{profileGuid}/mappings/users. It lists stored mappings alongside the Jira and TFS
 * users that can be chosen, adds and deletes mappings, and reads or updates the default users.
 * Every action except delete first loads the profile and requires it to have a user mappings
 * configuration id, which the later (int) casts rely on. Throughout, profile.OnDemandJira decides
 * whether the Jira side is keyed by account id or by username. A default with no stored key is
 * reported under the special key -error-.
 */
using LanguageExt.UnsafeValueAccess;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Http;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/profiles/{profileGuid}/mappings/users")]
    public class UserMappingsController : ApiController
    {
        /// <summary>
        /// Labels sent to the client for the two special keys built in the constructor.
        /// </summary>
        private const string EMPTY_VALUE_LABEL = "Empty value";
        private const string RAISE_ERROR_LABEL = "Raise error";

        private readonly ISyncProfileService syncProfileService;
        private readonly UserMappingsConfigurationRepository userMapConfigurationRepository;
        private readonly UserMappingRepository userMapRepository;
        private readonly JiraUsersProvider jiraUsersProvider;

        /// <summary>
        /// Fixed pairs of special key and label, wrapped read-only after construction. They are
        /// returned with the defaults and used by CreateDefaultValuesResponse to label a matching
        /// key.
        /// </summary>
        private readonly IList<KeyValuePair<string, string>> specialValues;

        public UserMappingsController(ISyncProfileService syncProfileService,
                                      UserMappingsConfigurationRepository userMapConfigurationRepository,
                                      UserMappingRepository userMapRepository,
                                      JiraUsersProvider jiraUsersProvider)
        {

            this.syncProfileService = syncProfileService;
            this.userMapConfigurationRepository = userMapConfigurationRepository;
            this.userMapRepository = userMapRepository;
            this.jiraUsersProvider = jiraUsersProvider;

            // -error- is labelled Raise error and -empty- is labelled Empty value. A stored
            // default equal to one of these keys is shown with its label rather than as the raw
            // key.
            var allSpecialValues = new List<KeyValuePair<string, string>>();
            allSpecialValues.Add("-error-", RAISE_ERROR_LABEL);
            allSpecialValues.Add("-empty-", EMPTY_VALUE_LABEL);
            specialValues = new ReadOnlyCollection<KeyValuePair<string, string>>(allSpecialValues);
        }

        /// <summary>
        /// Action returns the list of user mappings and the available users.
        /// </summary>
        [HttpGet, Route]
        public object GetUserMappings(Guid profileGuid, CancellationToken cancellationToken)
        {
            SyncProfile profile = syncProfileService.Get(profileGuid);
            // Throws a 400 HttpException when the profile is missing or has no user mappings
            // configuration.
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            return ListUserMappings(profile, cancellationToken);
        }

        /// <summary>
        /// Action for adding user mapping.
        /// </summary>
        [HttpPost, Route]
        public UserMappingResponse AddUserMapping(Guid profileGuid, UserMappingRequest parameters)
        {
            SyncProfile profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            // Builds an unsaved mapping. Save receives the configuration id separately and returns
            // the persisted copy, whose Id is echoed to the client.
            UserMapping newUserMapping = CreateUserMappingOnRequest(parameters, profile);
            UserMapping persistedUserMapping = userMapRepository.Save((int)profile.UserMappingsConfigurationId, newUserMapping);

            UserMappingResponse response = new UserMappingResponse()
            {
                Id = persistedUserMapping.Id,
                JiraUserKey = profile.OnDemandJira ? persistedUserMapping.JiraAccountId : persistedUserMapping.JiraUsername,
                JiraUserValue = persistedUserMapping.JiraDisplayName,
                TfsUserKey = persistedUserMapping.TfsUserDisplayName,
                TfsUserValue = persistedUserMapping.TfsUserDisplayName
            };

            return response;
        }

        /// <summary>
        /// Action removes user mapping listed in configuration. 
        /// </summary>
        /// <param name="userMappingId">Id of User Mapping which needs to be deleted.</param>
        [HttpDelete, Route("{userMappingId}")]
        public bool DeleteMapping(int userMappingId)
        {
            // Deletes by id alone, without loading or checking the profile, and returns the
            // repository's bool unchanged.
            return userMapRepository.Delete(userMappingId);
        }

        [HttpGet, Route("defaults")]
        public object GetDefaultValues(Guid profileGuid)
        {
            SyncProfile profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            // The cast cannot fail because the assertion above guaranteed that
            // UserMappingsConfigurationId has a value.
            UserMappingsConfiguration userMappingConfiguration = userMapConfigurationRepository.GetById((int)profile.UserMappingsConfigurationId);

            // specialValues is sent along so that each special key arrives with its label.
            return new
            {
                userMappingConfiguration = CreateDefaultValuesResponse(profile, userMappingConfiguration),
                specialValues = this.specialValues
            };
        }

        [HttpPut, Route("defaults")]
        public void UpdateUserMappingConfigurationDefaults(Guid profileGuid, UserMappingRequest parameters)
        {
            SyncProfile profile = syncProfileService.Get(profileGuid);
            AssertProfileAndUserConfigurationExists(profile, profileGuid);

            UserMappingsConfiguration currentUserMappingConfiguration = userMapConfigurationRepository.GetById((int)profile.UserMappingsConfigurationId);

            // The TFS default is taken from TfsUserKey, which holds the display name; TfsUserValue
            // is not read.
            currentUserMappingConfiguration.DefaultTfsUserDisplayName = parameters.TfsUserKey;
            currentUserMappingConfiguration.DefaultJiraDisplayName = parameters.JiraUserValue;
            // Only the Jira identifier that matches OnDemandJira is kept, and the other is set to
            // empty. If OnDemandJira later selects the other field, TakeDefaultJiraUserKey sees it
            // empty and returns -error-.
            if (profile.OnDemandJira)
            {
                currentUserMappingConfiguration.DefaultJiraAccountId = parameters.JiraUserKey;
                currentUserMappingConfiguration.DefaultJiraUsername = string.Empty;
            }
            else
            {
                currentUserMappingConfiguration.DefaultJiraUsername = parameters.JiraUserKey;
                currentUserMappingConfiguration.DefaultJiraAccountId = string.Empty;
            }

            userMapConfigurationRepository.Save(currentUserMappingConfiguration);
        }

        /// <summary>
        /// Sets exactly one of JiraAccountId or JiraUsername from JiraUserKey, depending on
        /// OnDemandJira; the other is left at its default.
        /// </summary>
        private UserMapping CreateUserMappingOnRequest(UserMappingRequest parameters, SyncProfile profile)
        {
            UserMapping mapping = new UserMapping
            {
                UserMappingsConfiguration = profile.UserMappingsConfiguration,
                TfsUserDisplayName = parameters.TfsUserKey,
                JiraDisplayName = parameters.JiraUserValue

            };

            if (profile.OnDemandJira)
            {
                mapping.JiraAccountId = parameters.JiraUserKey;
            }
            else
            {
                mapping.JiraUsername = parameters.JiraUserKey;
            }

            return mapping;
        }

        /// <summary>
        /// Makes three independent lookups: stored mappings from the repository, TFS users from
        /// field metadata, and Jira users from the provider. Only the TFS lookup takes the
        /// cancellation token.
        /// </summary>
        private object ListUserMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            IList<UserMappingResponse> storedMappings = FindAndProvideAllStoredUserMappings(profile);
            List<KeyValuePair<string, string>> availableTfsUsers = FindAllAvailableTfsUsers(profile, cancellationToken);
            List<KeyValuePair<string, string>> availableJiraUsers = FindAllAvailableJiraUsers(profile);

            return new
            {
                userMappings = storedMappings,
                availableJiraUsers = availableJiraUsers,
                availableTfsUsers = availableTfsUsers,
            };
        }

        private IList<UserMappingResponse> FindAndProvideAllStoredUserMappings(SyncProfile profile)
        {
            IList<UserMappingResponse> mappings = new List<UserMappingResponse>();

            // The cast relies on the assertion made in GetUserMappings.
            IEnumerable<UserMapping> stored = userMapRepository.GetAll((int)profile.UserMappingsConfigurationId);

            foreach (UserMapping userMapping in stored)
            {
                mappings.Add(new UserMappingResponse()
                {
                    Id = userMapping.Id,
                    JiraUserKey = profile.OnDemandJira ? userMapping.JiraAccountId : userMapping.JiraUsername,
                    JiraUserValue = userMapping.JiraDisplayName,
                    TfsUserKey = userMapping.TfsUserDisplayName,
                    TfsUserValue = userMapping.TfsUserDisplayName
                });
            }

            return mappings;
        }

        private List<KeyValuePair<string, string>> FindAllAvailableTfsUsers(SyncProfile profile, CancellationToken cancellationToken)
        {
            // Assignable TFS users are read as the allowed values of the System.AssignedTo field,
            // through the field metadata source for this profile.
            TfsFieldMeta tfsUserFieldMeta = TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile)).GetFieldMetadata(new FieldMapping { TfsField = "System.AssignedTo" }, cancellationToken);
            List<KeyValuePair<string, string>> tfsAvailableUsers = new List<KeyValuePair<string, string>>();

            // Each allowed value becomes both key and value. ToDictionary throws ArgumentException
            // if two allowed values are equal.
            tfsAvailableUsers.AddRange(tfsUserFieldMeta.AllowedValues.ToDictionary(k => k.Value, v => v.Value));

            return tfsAvailableUsers;
        }

        private List<KeyValuePair<string, string>> FindAllAvailableJiraUsers(SyncProfile profile)
        {
            // Each Jira user becomes key = AccountId when OnDemandJira is true, else UserName,
            // with value = DisplayName. ValueUnsafe yields null for an absent option instead of
            // throwing.
            return jiraUsersProvider.GetUsersForProfile(new SynchronizationProfile(profile))
                .Select(jiraUserInfo => new KeyValuePair<string, string>(profile.OnDemandJira ? jiraUserInfo.AccountId.ValueUnsafe() : jiraUserInfo.UserName.ValueUnsafe(), jiraUserInfo.DisplayName.ValueUnsafe()))
                .ToList();
        }

        private UserMappingResponse CreateDefaultValuesResponse(SyncProfile profile, UserMappingsConfiguration userMappingsConfiguration)
        {
            // Keys are resolved first; a stored default that is null or empty comes back as
            // -error-.
            string jiraKey = TakeDefaultJiraUserKey(profile, userMappingsConfiguration);
            string tfsKey = TakeDefaultTfsUserKey(userMappingsConfiguration);

            UserMappingResponse userMapping = new UserMappingResponse {JiraUserKey = jiraKey};
            
            // kvp.Value holds the special label when jiraKey is a special key; otherwise it is
            // null and the stored display name is used. Example: with no default username stored,
            // jiraKey is -error- and JiraUserValue is Raise error.
            KeyValuePair<string, string> kvp = this.specialValues.Find(sv => sv.Key.Equals(jiraKey)).Value();
            userMapping.JiraUserValue = kvp.Value ?? userMappingsConfiguration.DefaultJiraDisplayName;
                
            userMapping.TfsUserKey = tfsKey;

            // The same lookup for the TFS key: an unset TFS default yields TfsUserValue Raise
            // error, and any other key keeps DefaultTfsUserDisplayName.
            kvp = this.specialValues.Find(sv => sv.Key.Equals(tfsKey)).Value();
            userMapping.TfsUserValue = kvp.Value ?? userMappingsConfiguration.DefaultTfsUserDisplayName;

            return userMapping;
        }

        /// <summary>
        /// A null or empty TFS default becomes -error-, so an unset default is reported as Raise
        /// error rather than left blank.
        /// </summary>
        private string TakeDefaultTfsUserKey(UserMappingsConfiguration userMappingConfiguration)
        {
            string defaultValue = userMappingConfiguration.DefaultTfsUserDisplayName;
            if (string.IsNullOrEmpty(defaultValue))
            {
                defaultValue = "-error-";
            }
            return defaultValue;
        }

        /// <summary>
        /// Reads the Jira default that matches OnDemandJira (account id or username), with the same
        /// -error- fallback when it is null or empty.
        /// </summary>
        private string TakeDefaultJiraUserKey(SyncProfile profile, UserMappingsConfiguration userMappingConfiguration)
        {
            string defaultValue = profile.OnDemandJira ? userMappingConfiguration.DefaultJiraAccountId : userMappingConfiguration.DefaultJiraUsername;
            if (string.IsNullOrEmpty(defaultValue))
            {
                defaultValue = "-error-";
            }
            return defaultValue;
        }

        /// <summary>
        /// Both failures return 400 Bad Request. The second check ensures the later (int) casts of
        /// UserMappingsConfigurationId never meet a null value, which would throw
        /// InvalidOperationException.
        /// </summary>
        private void AssertProfileAndUserConfigurationExists(SyncProfile syncProfile, Guid profileGuid)
        {
            if (syncProfile == null)
            {
                throw new HttpException(HttpStatusCode.BadRequest, string.Format("No profile for {0} GUID.", profileGuid));
            }
            if (!syncProfile.UserMappingsConfigurationId.HasValue)
            {
                throw new HttpException(HttpStatusCode.BadRequest, "Profile " + syncProfile.Name + " have no User Mapping Configuration.");
            }
        }
    }
}
