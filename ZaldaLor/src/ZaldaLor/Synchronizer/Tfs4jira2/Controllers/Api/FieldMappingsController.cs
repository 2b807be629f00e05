/*
 * Serves the field-mapping part of a sync profile over HTTP. It adds, removes and lists mappings,
 * marks one as default, and reports whether any mapping has MappingMode 3. Each action loads the
 * profile through the sync profile service. Responses pair each stored mapping with the key/value
 * pairs fetched live from TFS and Jira for that profile. ListFieldMappings builds the response for
 * both GET and DELETE, and each returned pair carries a NeedsAttention flag worked out from the
 * mapping mode, the user-mapping repository and the profile's default users.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Http;
using System.Threading;
using System.Web.Http;
using LanguageExt;
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api
{
	[RoutePrefix("api/profiles/{profileGuid}/mappings/fields")]
	public class FieldMappingsController : ApiController
	{
		private const string EXCEPTION_NO_USER_MAPPING_CONFIGURATION_ID = "SyncProfile should have Id of User Mapping Configuration.";
		private readonly ISyncProfileService syncProfileService;
		private readonly IJiraService jiraService;
		private readonly UserMappingRepository userMappingRepository;
		private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;

		public FieldMappingsController(ISyncProfileService syncProfileService, IJiraService jiraService,
			UserMappingRepository userMappingRepository, UserMappingsConfigurationRepository userMappingsConfigurationRepository)
		{
			this.jiraService = jiraService;
			this.userMappingRepository = userMappingRepository;
			this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;
			this.syncProfileService = syncProfileService;
		}

		[HttpPost]
		[Route]
		public object AddMapping(Guid profileGuid, String jiraField, String tfsField, CancellationToken cancellationToken)
		{
			var syncProfile = syncProfileService.Get(profileGuid);
			var synchronizationProfile = new SynchronizationProfile(syncProfile);

			// AddMapping runs before the field lookups below, so if either First call finds no
			// matching key and throws InvalidOperationException, the AddMapping call has already
			// completed.
			var mapping = syncProfileService.AddMapping(syncProfile, jiraField, tfsField, cancellationToken);

			var tfsFieldDataSource = TfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials);

			var tfsFieldsWithRefNames = tfsFieldDataSource.GetAllFields(syncProfile.TfsProject, cancellationToken);

			var tfsFieldWithRefName = tfsFieldsWithRefNames.First(field => field.Key.Equals(tfsField));

			var jiraFieldImpact =
				jiraService.GetFieldsWithKeyLike(syncProfile)
				.First(field => field.Key.Equals(jiraField));

			// NeedsAttention is set through the initializer because the constructor copies only
			// the mapping's own data.
			var fieldMappingResponse = new FieldMappingResponse(jiraFieldImpact, tfsFieldWithRefName, mapping)
				{ NeedsAttention = CheckIfFieldMappingNeedsAttention(mapping, new SynchronizationProfile(syncProfile))};

			return fieldMappingResponse;
		}

		[HttpDelete]
		[Route("{mappingId}")]
		public object DeleteMapping(Guid profileGuid, int mappingId, CancellationToken cancellationToken)
		{
			var syncProfile = syncProfileService.Get(profileGuid);
			// The profile returned by RemoveMapping is the one listed, so the response is built
			// from that profile rather than from the one loaded just above.
			syncProfile = syncProfileService.RemoveMapping(syncProfile, mappingId);
			return ListFieldMappings(syncProfile, cancellationToken);
		}

		[HttpPut]
		[Route("{mappingId}/default")]
		public void SetFieldMappingAsDefault(Guid profileGuid, int mappingId)
		{
			var syncProfile = syncProfileService.Get(profileGuid);
			syncProfileService.SetFieldMappingAsDefault(syncProfile, mappingId);

		}

		[HttpGet]
		[Route]
		public object GetFieldsMappings(Guid profileGuid, CancellationToken cancellationToken)
		{
			var syncProfile = syncProfileService.Get(profileGuid);
			return ListFieldMappings(syncProfile, cancellationToken);
		}

		[HttpGet]
		[Route("contains-user-mapping")]
		public object ContainsUserMapping(Guid profileGuid)
		{
			var syncProfile = syncProfileService.Get(profileGuid);
			// Returns a boxed bool that is true when at least one mapping has MappingMode 3; an
			// empty mapping list gives false.
			return syncProfile.FieldMappings.Any(mapping => mapping.MappingMode == 3);
		}

		private object ListFieldMappings(SyncProfile profile, CancellationToken cancellationToken)
		{
			// These Jira keys are filtered out of both the mapped list and UnmappedJira, so a
			// stored mapping on one of them is never returned by this listing.
			var jiraFieldsToSkip = new List<string>
			{
				"###TFS4JIRA###.JIRA.Status",
				"issuetype",
				"###TFS4JIRA###.JIRA.subtask.issuetype",
				"attachment"
			};

			var fieldMappings = profile.FieldMappings
				.Where(fm => !jiraFieldsToSkip.Contains(fm.JiraField))
				.OrderBy(fm => fm.JiraField);

			var synchronizationProfile = new SynchronizationProfile(profile);
			var tfsFieldDataSource =
				TfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials);

			// The TFS side drops the profile's work item type field and System.State in the same
			// way; ToList fetches once so the list can be reused for the lookups and for
			// UnmappedTfs.
			var tfsFieldsWithRefNames =
				tfsFieldDataSource.GetAllFields(profile.TfsProject, cancellationToken)
					.Where(tfsfield => tfsfield.Key != profile.TfsWorkItemTypeField && tfsfield.Key != "System.State")
					.ToList();

			List<KeyValuePair<String, String>> jiraFieldsWithRefNames =
				jiraService.GetFieldsWithKeyLike(profile);

			var jiraFieldsToRemove = new List<KeyValuePair<String, String>>();
			var tfsFieldsToRemove = new List<KeyValuePair<String, String>>();

			var tfsAndJiraFields = new List<FieldMappingResponse>();

			foreach (var fieldMapping in fieldMappings)
			{
				// FirstOrDefault on a list of KeyValuePair structs yields a default pair with a
				// null Key when nothing matches, hence the IsNullOrEmpty check. A mapping whose
				// Jira or TFS field is absent from the fetched lists is left out of FieldMappings.
				var jiraFieldWithRefName = jiraFieldsWithRefNames.FirstOrDefault(field => field.Key == fieldMapping.JiraField);

				if (string.IsNullOrEmpty(jiraFieldWithRefName.Key))
					continue;

				var tfsFieldWithRefName = tfsFieldsWithRefNames.FirstOrDefault(field => field.Key == fieldMapping.TfsField);

				if (string.IsNullOrEmpty(tfsFieldWithRefName.Key)) continue;

				// Matched pairs are collected so the unmapped lists can exclude them; Contains
				// compares KeyValuePair structs by both key and value.
				jiraFieldsToRemove.Add(jiraFieldWithRefName);
				tfsFieldsToRemove.Add(tfsFieldWithRefName);

				var fieldMappingResponse =
						new FieldMappingResponse(jiraFieldWithRefName, tfsFieldWithRefName, fieldMapping)
						{ NeedsAttention = CheckIfFieldMappingNeedsAttention(fieldMapping, synchronizationProfile)};

				tfsAndJiraFields.Add(fieldMappingResponse);
			}

			// The Where queries in this anonymous object are deferred and are enumerated only when
			// the response is serialized.
			return new
			{
				FieldMappings = tfsAndJiraFields,
				UnmappedJira =
					jiraFieldsWithRefNames
						.Where(fm => !jiraFieldsToSkip.Contains(fm.Key) && !jiraFieldsToRemove.Contains(fm)),
				UnmappedTfs = tfsFieldsWithRefNames.Where(fm => !tfsFieldsToRemove.Contains(fm))
			};
		}

		private bool CheckIfFieldMappingNeedsAttention(FieldMapping fieldMapping, SynchronizationProfile synchronizationProfile)
		{
			// Because || short-circuits, the user-mapping check runs only when the value-mapping
			// check is false.
			return IsValueMappingAndNoMappingDefined(fieldMapping) ||
					IsUserMappingAndNoUsersNorDefaultsAreDefined(synchronizationProfile, fieldMapping);
		}

		private bool IsValueMappingAndNoMappingDefined(FieldMapping fieldMapping)
		{
			// True for MappingMode 2 with an empty ValueMappings list; mode 2 with three value
			// mappings gives false.
			return 2 == fieldMapping.MappingMode && fieldMapping.ValueMappings.Count == 0;
		}

		private bool IsUserMappingAndNoUsersNorDefaultsAreDefined(SynchronizationProfile syncProfile, FieldMapping fieldMapping)
		{
			// The mode is checked first, so the configuration-id assertion and the repository
			// lookups happen only for MappingMode 3 mappings.
			if (3 != fieldMapping.MappingMode) return false;

			AssertProfileHasUserMappingConfigurationId(syncProfile);

			// Any user mapping in the profile's configuration clears the flag, whatever the
			// defaults are.
			if (userMappingRepository.HasAnyMapping(syncProfile.UserMappingsConfigurationId.Value)) return false;

			// Example: no user mappings and a DefaultTfsUserDisplayName of "-error-" makes this
			// false, so the method returns true and the mapping needs attention.
			if (AreBothDefaultsSetNotToRaiseError(syncProfile)) return false;

			return true;
		}

		private bool AreBothDefaultsSetNotToRaiseError(SynchronizationProfile syncProfile)
		{
			UserMappingsConfiguration userMappingsConfiguration = userMappingsConfigurationRepository.GetById(syncProfile.UserMappingsConfigurationId.Value);
			// Both defaults must differ from "-error-"; the Jira default compared is the account
			// id when JiraIsCloud is true and the username otherwise.
			return "-error-" != userMappingsConfiguration.DefaultTfsUserDisplayName
				   && "-error-" != (syncProfile.JiraIsCloud ? userMappingsConfiguration.DefaultJiraAccountId : userMappingsConfiguration.DefaultJiraUsername);
		}

		private void AssertProfileHasUserMappingConfigurationId(SynchronizationProfile syncProfile)
		{
			// IfNone runs the lambda only when the id is absent, throwing DataException out of
			// whichever action triggered the listing.
			syncProfile.UserMappingsConfigurationId.IfNone(() =>
			{
				throw new DataException(EXCEPTION_NO_USER_MAPPING_CONFIGURATION_ID);
			});
		}
	}

	/// <summary>
	/// A response object whose public fields are serialized to the client; all fields are readonly
	/// except NeedsAttention, which the controller sets after construction.
	/// </summary>
	public class FieldMappingResponse
	{
		public readonly KeyValuePair<string, string> JiraField;
		public readonly KeyValuePair<string, string> TfsField;
		public readonly int Id;
		public readonly bool Default;
		public readonly int Direction;
		public readonly int MappingMode;
		public bool NeedsAttention;

		public FieldMappingResponse(KeyValuePair<string, string> jiraField, KeyValuePair<string, string> tfsField, FieldMapping fieldMapping)
		{
			JiraField = jiraField;
			TfsField = tfsField;
			Id = fieldMapping.Id;
			Default = fieldMapping.IsDefault;
			Direction = fieldMapping.MappingDirection;
			MappingMode = fieldMapping.MappingMode;
		}
	}
}
