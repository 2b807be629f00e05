/*
 * Serves one sync profile's user mappings over HTTP: listing them with the TFS and Jira users they
 * can point to, adding and deleting single mappings, and reading or changing the profile's default
 * users. Each action that takes a profile GUID loads the profile first. It rejects the request
 * with BadRequest when the profile is absent or has no user mapping configuration id, and that id
 * then selects the repository records. A mapping's Jira side is keyed by account id when the
 * profile is OnDemandJira and by username otherwise, and saving and reading make the same choice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Http;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using log4net;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile
{
	[RoutePrefix("api/profiles/{profileGuid}/mappings/users")]
	public class UserMappingsController : ApiController
	{
		public UserMappingsController(ISyncProfileService syncProfileService,
			UserMappingsConfigurationRepository userMapConfigurationRepository, UserMappingRepository userMapRepository,
			JiraUsersProvider jiraUsersProvider, TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory, IConfigService configService)
		{
			this.syncProfileService = syncProfileService;
			this.userMapConfigurationRepository = userMapConfigurationRepository;
			this.userMapRepository = userMapRepository;
			this.jiraUsersProvider = jiraUsersProvider;
			this.tfsFieldMetaSourceFactory = tfsFieldMetaSourceFactory ??
			                                 throw new ArgumentNullException(nameof(tfsFieldMetaSourceFactory));
			this.configService = configService ?? throw new ArgumentNullException(nameof(configService));

			// These special keys are offered as default choices, each paired with its label.
			// "-error-" matches the fallback key that TakeDefaultJiraUserKey and
			// TakeDefaultTfsUserKey produce when no default is stored.
			var sv = new List<KeyValuePair<string, string>>();
			sv.Add("-error-", RAISE_ERROR_LABEL);
			sv.Add("-empty-", EMPTY_VALUE_LABEL);

			specialValues = new ReadOnlyCollection<KeyValuePair<string, string>>(sv);
		}

		[HttpGet]
		[Route]
		public object GetUserMappings(Guid profileGuid, CancellationToken cancellationToken)
		{
			var profile = syncProfileService.Get(profileGuid);
			AssertProfileAndUserConfigurationExists(profile, profileGuid);
			return ListUserMappings(profile, cancellationToken);
		}

		[HttpPost]
		[Route]
		public UserMappingResponse AddUserMapping(Guid profileGuid, UserMappingRequest parameters)
		{
			var profile = syncProfileService.Get(profileGuid);
			AssertProfileAndUserConfigurationExists(profile, profileGuid);
			var userMapping = CreateUserMappingOnRequest(parameters, profile);
			// The assertion above guarantees that UserMappingsConfigurationId has a value before
			// it is converted here.
			var response = userMapRepository.Save(Convert.ToInt32(profile.UserMappingsConfigurationId),
				userMapping);
			// The TFS display name serves as both key and value, matching how
			// FindAllAvailableTfsUsers lists TFS users.
			return new UserMappingResponse
			{
				Id = response.Id,
				JiraUserKey = profile.OnDemandJira ? response.JiraAccountId : response.JiraUsername,
				JiraUserValue = response.JiraDisplayName,
				TfsUserKey = response.TfsUserDisplayName,
				TfsUserValue = response.TfsUserDisplayName
			};
		}

		[HttpDelete]
		[Route("{userMappingId}")]
		public bool DeleteMapping(int userMappingId)
		{
			// Deletes by mapping id alone. The profile in the route prefix is not loaded or
			// checked, and the repository's result is returned as is.
			return userMapRepository.Delete(userMappingId);
		}

		[HttpGet]
		[Route("defaults")]
		public object GetDefaultValues(Guid profileGuid)
		{
			var profile = syncProfileService.Get(profileGuid);
			AssertProfileAndUserConfigurationExists(profile, profileGuid);
			var userMappingConfiguration =
				userMapConfigurationRepository.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));
			// Returns the current defaults together with the special keys, so a client can offer
			// both.
			return new
			{
				defaultValues = CreateDefaultValuesResponse(profile, userMappingConfiguration),
				specialValues
			};
		}

		[HttpPut]
		[Route("defaults")]
		public void UpdateUserMappingConfigurationDefaults(Guid profileGuid, UserMappingRequest parameters)
		{
			var profile = syncProfileService.Get(profileGuid);
			AssertProfileAndUserConfigurationExists(profile, profileGuid);
			var userMappingConfiguration =
				userMapConfigurationRepository.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));
			userMappingConfiguration.DefaultTfsUserDisplayName = parameters.TfsUserKey;
			userMappingConfiguration.DefaultJiraDisplayName = parameters.JiraUserValue;
			// Only the key field for the profile's Jira type is kept and the other is cleared to
			// an empty string, so TakeDefaultJiraUserKey reads the field set here.
			if (profile.OnDemandJira)
			{
				userMappingConfiguration.DefaultJiraAccountId = parameters.JiraUserKey;
				userMappingConfiguration.DefaultJiraUsername = string.Empty;
			}
			else
			{
				userMappingConfiguration.DefaultJiraUsername = parameters.JiraUserKey;
				userMappingConfiguration.DefaultJiraAccountId = string.Empty;
			}

			userMapConfigurationRepository.Save(userMappingConfiguration);
		}

		private UserMapping CreateUserMappingOnRequest(UserMappingRequest parameters, SyncProfile profile)
		{
			var ret = new UserMapping
			{
				UserMappingsConfiguration = profile.UserMappingsConfiguration,
				TfsUserDisplayName = parameters.TfsUserKey,
				JiraDisplayName = parameters.JiraUserValue
			};
			// Only one of the two Jira identifiers is filled, chosen by the profile type; the
			// other is left unset here.
			if (profile.OnDemandJira)
			{
				ret.JiraAccountId = parameters.JiraUserKey;
			}
			else
			{
				ret.JiraUsername = parameters.JiraUserKey;
			}

			return ret;
		}

		private object ListUserMappings(SyncProfile profile, CancellationToken cancellationToken)
		{
			// Gathers three independent lists: stored mappings, TFS users and Jira users. Only the
			// TFS lookup is given the cancellation token.
			var userMappings = FindAndProvideAllStoredUserMappings(profile);
			var tfsUsers = FindAllAvailableTfsUsers(profile, cancellationToken);
			var jirarUsers = FindAllAvailableJiraUsers(profile);
			return new
			{
				userMappings,
				jiraUsers = jirarUsers,
				tfsUsers
			};
		}

		private IList<UserMappingResponse> FindAndProvideAllStoredUserMappings(SyncProfile profile)
		{
			var ret = new List<UserMappingResponse>();
			foreach (UserMapping userMapping in userMapRepository.GetAll(Convert.ToInt32(profile.UserMappingsConfigurationId)))
			{
				ret.Add(new UserMappingResponse
				{
					Id = userMapping.Id,
					JiraUserKey = profile.OnDemandJira ? userMapping.JiraAccountId : userMapping.JiraUsername,
					JiraUserValue = userMapping.JiraDisplayName,
					TfsUserKey = userMapping.TfsUserDisplayName,
					TfsUserValue = userMapping.TfsUserDisplayName
				});
			}

			return ret;
		}

		private List<KeyValuePair<string, string>> FindAllAvailableTfsUsers(SyncProfile profile,
			CancellationToken cancellationToken)
		{
			// TFS candidates are the allowed values of the System.AssignedTo field, read through
			// the profile's field metadata source.
			var tfsFieldMeta = tfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile),configService).GetFieldMetadata(
				new FieldMapping {TfsField = "System.AssignedTo"}, cancellationToken);
			var ret = new List<KeyValuePair<string, string>>();
			// Each allowed value becomes both key and value, and ToDictionary throws if two
			// allowed values are equal.
			ret.AddRange(tfsFieldMeta.AllowedValues.ToDictionary(k => k.Value, v => v.Value));
			return ret;
		}

		private List<KeyValuePair<string, string>> FindAllAvailableJiraUsers(SyncProfile profile)
		{
			// The key is the account id for OnDemandJira profiles and the username otherwise, the
			// same key that CreateUserMappingOnRequest stores, with the display name as the value.
			return jiraUsersProvider.GetUsersForProfile(new SynchronizationProfile(profile)).Select(jiraUserInfo
				=> new KeyValuePair<string, string>(
					profile.OnDemandJira ? jiraUserInfo.AccountId.ValueUnsafe() : jiraUserInfo.UserName.ValueUnsafe(),
					jiraUserInfo.DisplayName.ValueUnsafe()
				)).ToList();
		}
		
		private UserMappingResponse CreateDefaultValuesResponse(SyncProfile profile,
			UserMappingsConfiguration userMappingsConfiguration)
		{
			var jiraKey = TakeDefaultJiraUserKey(profile, userMappingsConfiguration);
			var tfsKey = TakeDefaultTfsUserKey(userMappingsConfiguration);

			var response = new UserMappingResponse {JiraUserKey = jiraKey};
			// When the key equals a special key, that entry's label becomes the display value;
			// otherwise the ?? falls back to the stored display name. For example, a non-OnDemand
			// profile with an empty DefaultJiraUsername gets the key "-error-" and the value
			// "Raise error".
			var jiraDefaultValuePair = specialValues.Find(sv => sv.Key.Equals(jiraKey)).Value();
			response.JiraUserValue = jiraDefaultValuePair.Value ?? userMappingsConfiguration.DefaultJiraDisplayName;
			response.TfsUserKey = tfsKey;
			// The TFS default follows the same rule, with the stored TFS display name as the
			// fallback.
			var tfsDefaultValuePair = specialValues.Find(sv => sv.Key.Equals(tfsKey)).Value();
			response.TfsUserValue = tfsDefaultValuePair.Value ?? userMappingsConfiguration.DefaultTfsUserDisplayName;
			return response;
		}

		private string TakeDefaultTfsUserKey(UserMappingsConfiguration userMappingConfiguration)
		{
			var ret = userMappingConfiguration.DefaultTfsUserDisplayName;
			// A null or empty value counts as unset and maps to "-error-", the special key
			// labelled Raise error.
			if (string.IsNullOrEmpty(ret))
			{
				ret = "-error-";
			}

			return ret;
		}

		private string TakeDefaultJiraUserKey(SyncProfile profile, UserMappingsConfiguration userMappingConfiguration)
		{
			// Reads the same field that UpdateUserMappingConfigurationDefaults wrote for the
			// profile's Jira type.
			var ret = profile.OnDemandJira
				? userMappingConfiguration.DefaultJiraAccountId
				: userMappingConfiguration.DefaultJiraUsername;
			if (string.IsNullOrEmpty(ret))
			{
				ret = "-error-";
			}

			return ret;
		}
		
		/// <summary>
		/// Both checks answer BadRequest. The second check lets callers convert
		/// UserMappingsConfigurationId without a null check.
		/// </summary>
		private void AssertProfileAndUserConfigurationExists(SyncProfile syncProfile, Guid profileGuid)
		{
			if (syncProfile == null)
			{
				throw new HttpException(HttpStatusCode.BadRequest, $"No profile for {profileGuid} GUID.");
			}
			if(!syncProfile.UserMappingsConfigurationId.HasValue)
			{
				throw new HttpException(HttpStatusCode.BadRequest, $"Profile {syncProfile.Name} have no User Mapping Configuration.");
			}
		}

		private const string EMPTY_VALUE_LABEL = "Empty value";
		private const string RAISE_ERROR_LABEL = "Raise error";
		private readonly ISyncProfileService syncProfileService;
		private readonly UserMappingsConfigurationRepository userMapConfigurationRepository;
		private readonly UserMappingRepository userMapRepository;
		private readonly JiraUsersProvider jiraUsersProvider;
		private readonly TfsFieldMetaSourceFactory tfsFieldMetaSourceFactory;
		private readonly IConfigService configService;
		/// <summary>
		/// Fixed in the constructor as a read-only list of the two special keys and their labels.
		/// </summary>
		private readonly IList<KeyValuePair<string, string>> specialValues;	
	}

	/// <summary>
	/// Body of the add and update-defaults requests. JiraUserKey holds an account id or a username
	/// depending on the profile's OnDemandJira flag, and JiraUserValue holds the display name.
	/// </summary>
	public class UserMappingRequest
	{
		public string JiraUserKey { get; set; }
		public string JiraUserValue { get; set; }
		public string TfsUserKey { get; set; }
		public string TfsUserValue { get; set; }
	}

	/// <summary>
	/// Shape returned for stored mappings and for defaults; for stored mappings both TFS fields
	/// carry the same display name.
	/// </summary>
	public class UserMappingResponse
	{
		public int Id { get; set; }
		public string JiraUserKey { get; set; }
		public string JiraUserValue { get; set; }
		public string TfsUserKey { get; set; }
		public string TfsUserValue { get; set; }
	}
}
