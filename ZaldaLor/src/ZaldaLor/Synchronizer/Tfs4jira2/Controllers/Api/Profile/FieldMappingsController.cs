/*
 * Exposes the field mappings of one synchronization profile over HTTP, under a route keyed by the
 * profile GUID. Each endpoint first loads the profile through the profile service, then adds a
 * mapping, removes one, marks one as default, or lists them. Listing fetches the TFS field list
 * (from a source built per call from the profile's TFS credentials) and the Jira field list. It
 * pairs each stored mapping with those lists and returns the fields still left unmapped. Every
 * returned mapping carries a flag saying whether its value or user mapping setup still lacks
 * entries.
 */
using LanguageExt;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Services.JiraFields;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.Http;
using FieldMapping = ZaldaLor.Synchronizer.Domain.Entity.FieldMapping;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile
{
	[RoutePrefix("api/profiles/{profileGuid}/mappings/fields")]
	public class FieldMappingsController : ApiController
	{
		/// <summary>
		/// Message of the DataException thrown when a mode 3 mapping is checked but the profile has
		/// no user mapping configuration id.
		/// </summary>
		private const string EXCEPTION_NO_USER_MAPPING_CONFIGURATION_ID = "SyncProfile should have Id of User Mapping Configuration.";

		private readonly ISyncProfileService syncProfileService;

		private readonly UserMappingRepository userMappingRepository;
		private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;

		private readonly ITfsFieldsSourceFactory tfsFieldsSourceFactory;
		private readonly IJiraFieldsSource jiraFieldsSource;

		public FieldMappingsController(ISyncProfileService syncProfileService, UserMappingRepository userMappingRepository, UserMappingsConfigurationRepository userMappingsConfigurationRepository, ITfsFieldsSourceFactory tfsFieldsSourceFactory, IJiraFieldsSource jiraFieldsSource)
		{
			this.userMappingRepository = userMappingRepository;
			this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;

			this.syncProfileService = syncProfileService;
			// A null field source fails here at construction rather than on the first request.
			this.tfsFieldsSourceFactory = tfsFieldsSourceFactory ?? throw new ArgumentNullException("tfsFieldsSourceFactory");
			this.jiraFieldsSource = jiraFieldsSource ?? throw new ArgumentNullException("jiraFieldsSource");
		}

		[HttpPost, Route]
		public object AddMapping(Guid profileGuid, string jiraField, string tfsField, CancellationToken cancellationToken)
		{
			SyncProfile profile = this.syncProfileService.Get(profileGuid);
			SynchronizationProfile synchronizationProfile = new SynchronizationProfile(profile);


			// The service stores the mapping before either field list is read. If no fetched field
			// has the given key, First throws InvalidOperationException after the mapping already
			// exists.
			FieldMapping fieldMapping = this.syncProfileService.AddMapping(profile, jiraField, tfsField, cancellationToken);
			KeyValuePair<string, string> tfsFieldObj =
				this.tfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials)
					.GetAllFields(profile.TfsProject, cancellationToken)
					.First(field => field.Key.Equals(tfsField));

			return new FieldMappingResponse(
				this.jiraFieldsSource.GetFieldsAvailableToMap(synchronizationProfile).First(field => field.Key.Equals(jiraField)),
				tfsFieldObj,
				fieldMapping)
			{
				// The attention check gets its own SynchronizationProfile built from the same
				// loaded profile.
				NeedsAttention = this.CheckIfFieldMappingNeedsAttention(fieldMapping, new SynchronizationProfile(profile))
			};
		}

		[HttpDelete, Route("{mappingId}")]
		public object DeleteMapping(Guid profileGuid, int mappingId, CancellationToken cancellationToken)
		{
			SyncProfile profile = this.syncProfileService.Get(profileGuid);
			// The profile returned by RemoveMapping is the one listed, so the response already
			// reflects the removal.
			profile = this.syncProfileService.RemoveMapping(profile, mappingId);
			return ListFieldMappings(profile, cancellationToken);
		}
		/// <summary>
		/// Returns no body; the caller must fetch the list again to see the new default.
		/// </summary>
		[HttpPut, Route("{mappingId}/default")]
		public void SetFieldMappingAsDefault(Guid profileGuid, int mappingId)
		{
			SyncProfile profile = this.syncProfileService.Get(profileGuid);
			this.syncProfileService.SetFieldMappingAsDefault(profile, mappingId);
		}

		[HttpGet, Route]
		public object GetFieldsMappings(Guid profileGuid, CancellationToken cancellationToken)
		{
			SyncProfile profile = this.syncProfileService.Get(profileGuid);
			return ListFieldMappings(profile, cancellationToken);
		}

		[HttpGet, Route("contains-user-mapping")]
		public object ContainsUserMapping(Guid profileGuid)
		{
			SyncProfile profile = this.syncProfileService.Get(profileGuid);
			// True when any stored mapping uses mode 3, the mode that the attention check resolves
			// through the user mapping configuration.
			return profile.FieldMappings.Any(mapping => mapping.MappingMode == 3);
		}

		private object ListFieldMappings(SyncProfile profile, CancellationToken cancellationToken)
		{
			// These Jira keys are hidden both from the exported mappings and from the available
			// Jira fields. The comparison is an exact string match.
			IList<string> jiraFieldsToSkip = new List<string>() { "###TFS4JIRA###.JIRA.Status", "issuetype", "###TFS4JIRA###.JIRA.subtask.issuetype" };

			// Sorting by Jira key gives the exported list a stable order.
			IOrderedEnumerable<FieldMapping> fieldMappings = profile.FieldMappings
				.Where(fm => !jiraFieldsToSkip.Contains(fm.JiraField))
				.OrderBy(fm => fm.JiraField);

			var synchronizationProfile = new SynchronizationProfile(profile);
			// The work item type field and System.State are removed from the TFS list. A stored
			// mapping to either of them therefore finds no match below and is left out.
			var allTfsFields = this.tfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials)
					.GetAllFields(profile.TfsProject, cancellationToken)
					.Where(
						tfsfield => !tfsfield.Key.Equals(profile.TfsWorkItemTypeField)
					&& !tfsfield.Key.Equals("System.State"))
					.ToList();

			IList<KeyValuePair<string, string>> allJiraFields = this.jiraFieldsSource.GetFieldsAvailableToMap(synchronizationProfile);

			List<KeyValuePair<string, string>> jiraFieldsToRemove = new List<KeyValuePair<string, string>>();
			List<KeyValuePair<string, string>> tfsFieldsToRemove = new List<KeyValuePair<string, string>>();
			IList<FieldMappingResponse> returnList = new List<FieldMappingResponse>();

			foreach (FieldMapping fieldMapping in fieldMappings)
			{
				// FirstOrDefault on a KeyValuePair yields a default pair with a null Key when
				// nothing matches, hence the IsNullOrEmpty test.
				KeyValuePair<string, string> jiraField =
					allJiraFields.FirstOrDefault(field => field.Key.Equals(fieldMapping.JiraField));

				// A mapping whose Jira field is not currently available is skipped. It is not
				// reported anywhere in the response.
				if (string.IsNullOrEmpty(jiraField.Key))
				{
					continue;
				}

				KeyValuePair<string, string> tfsField =
					allTfsFields.FirstOrDefault(field => field.Key.Equals(fieldMapping.TfsField));

				if (string.IsNullOrEmpty(tfsField.Key))
				{
					continue;
				}

				// Matched pairs are collected so they can be excluded from the available lists.
				// Contains compares pairs by both key and value.
				jiraFieldsToRemove.Add(jiraField);
				tfsFieldsToRemove.Add(tfsField);

				FieldMappingResponse responseObj = new FieldMappingResponse(jiraField, tfsField, fieldMapping);
				responseObj.NeedsAttention = this.CheckIfFieldMappingNeedsAttention(fieldMapping, synchronizationProfile);

				returnList.Add(responseObj);
			}

			// The available lists are lazy Where queries, so they are evaluated when the result is
			// enumerated for serialization.
			return new
			{
				exported = returnList,
				availableJiraFields = allJiraFields
					.Where(fm => !jiraFieldsToSkip.Contains(fm.Key))
					.Where(fm => !jiraFieldsToRemove.Contains(fm)),
				availableTfsFields = allTfsFields.Where(fm => !tfsFieldsToRemove.Contains(fm))
			};
		}

		/// <summary>
		/// Check if Field Mapping Configuration for Value/User Mapping is missing a Value
		/// </summary>
		private bool CheckIfFieldMappingNeedsAttention(FieldMapping fieldMapping, SynchronizationProfile synchronizationProfile)
		{
			// Short-circuits: a mode 2 mapping with zero value mappings returns true without
			// reading either user mapping repository.
			return this.IsValueMappingAndNoMappingDefined(fieldMapping) || this.IsUserMappingAndNoUsersNorDefaultsAreDefined(synchronizationProfile, fieldMapping);
		}

		private bool IsValueMappingAndNoMappingDefined(FieldMapping fieldMapping)
		{
			return 2 == fieldMapping.MappingMode && fieldMapping.ValueMappings.Count == 0;
		}

		private bool IsUserMappingAndNoUsersNorDefaultsAreDefined(SynchronizationProfile syncProfile, FieldMapping fieldMapping)
		{
			bool needsAttention = false;

			// Mappings in any mode other than 3 never need user mapping attention.
			if (3 != fieldMapping.MappingMode)
			{
				return needsAttention;
			}

			// After this call the configuration id is known to be present, so the .Value reads
			// below cannot hit None.
			this.AssertProfileHasUserMappingConfigurationId(syncProfile);

			// One existing user mapping is enough to clear the flag, whatever the defaults are.
			if (this.userMappingRepository.HasAnyMapping(syncProfile.UserMappingsConfigurationId.Value))
			{
				return needsAttention;
			}

			if (this.AreBothDefaultsSetNotToRaiseError(syncProfile))
			{
				return needsAttention;
			}

			return true;
		}

		private bool AreBothDefaultsSetNotToRaiseError(SynchronizationProfile syncProfile)
		{
			UserMappingsConfiguration userMappingsConfiguration = this.userMappingsConfigurationRepository.GetById(
				syncProfile.UserMappingsConfigurationId.Value);

			// Both defaults must differ from "-error-". The Jira side uses the account id when the
			// profile is cloud and the username otherwise. Example: the TFS default is "-error-",
			// so the method returns false and a mode 3 mapping with no user mappings needs
			// attention.
			if ("-error-" != userMappingsConfiguration.DefaultTfsUserDisplayName)
			{
				return ("-error-" !=
					(syncProfile.JiraIsCloud
						? userMappingsConfiguration.DefaultJiraAccountId
						: userMappingsConfiguration.DefaultJiraUsername));
			}

			return false;
		}

		private void AssertProfileHasUserMappingConfigurationId(SynchronizationProfile syncProfile)
		{
			// IfNone runs the lambda only when the optional id is absent. The lambda throws, so
			// nothing is returned from it.
			syncProfile.UserMappingsConfigurationId.IfNone(() =>
			{
				throw new DataException(EXCEPTION_NO_USER_MAPPING_CONFIGURATION_ID);
			});
		}
	}

	/// <summary>
	/// Serialized shape of one mapping. It copies the id, default flag, direction and mode from the
	/// entity next to the resolved Jira and TFS key/name pairs.
	/// </summary>
	public class FieldMappingResponse
	{
		public readonly KeyValuePair<string, string> JiraField;
		public readonly KeyValuePair<string, string> TfsField;
		public readonly int Id;
		public readonly bool Default;
		public readonly int Direction;
		public readonly int MappingMode;
		/// <summary>
		/// Left writable because it is computed by the controller after construction.
		/// </summary>
		public bool NeedsAttention;

		public FieldMappingResponse(
			KeyValuePair<string, string> jiraField,
			KeyValuePair<string, string> tfsField,
			FieldMapping fieldMapping)
		{
			this.JiraField = jiraField;
			this.TfsField = tfsField;
			this.Id = fieldMapping.Id;
			this.Default = fieldMapping.IsDefault;
			this.Direction = fieldMapping.MappingDirection;
			this.MappingMode = fieldMapping.MappingMode;
		}
	}
}
