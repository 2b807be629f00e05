/*
 * Web API endpoints for the field mappings of one sync profile, addressed by its guid in the
 * route. Each action loads the profile through ISyncProfileService and delegates changes to it.
 * Listing builds a FieldMappingListResponse from three sources: the profile's own mappings, the
 * Jira fields from IJiraFieldsSource, and the TFS fields read live through a source made from the
 * profile's TFS credentials. A mapping is flagged NeedsAttention when it is in value mode with no
 * value mappings, or when it is in user mode and the profile's user mapping configuration has no
 * entries. In the second case both default users must also raise errors for the flag to be set.
 */
using LanguageExt;
using ZaldaLor.Synchronizer.Connectors.Tfs;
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
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.FieldMappings
{
    [ExceptionLoggingFilter]
    [RoutePrefix("api/profiles/{profileGuid}/mappings/fields")]
    public class FieldMappingsController : ApiController
    {
        /// <summary>
        /// Message of the DataException thrown when a user-mode mapping is checked on a profile
        /// that has no user mapping configuration id.
        /// </summary>
        private const string EXCEPTION_NO_USER_MAPPING_CONFIGURATION_ID = "SyncProfile should have Id of User Mapping Configuration.";
        private readonly ISyncProfileService syncProfileService;
        private readonly UserMappingRepository userMappingRepository;
        private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;
        private readonly ITfsFieldsSourceFactory tfsFieldsSourceFactory;
        private readonly IJiraFieldsSource jiraFieldsSource;

        public FieldMappingsController(ISyncProfileService syncProfileService,
                                       UserMappingRepository userMappingRepository,
                                       UserMappingsConfigurationRepository userMappingsConfigurationRepository,
                                       ITfsFieldsSourceFactory tfsFieldsSourceFactory,
                                       IJiraFieldsSource jiraFieldsSource)
        {
            this.userMappingRepository = userMappingRepository;
            this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;
            this.syncProfileService = syncProfileService;
            // Only the two field sources are null-checked here; the other three dependencies are
            // stored as given.
            this.tfsFieldsSourceFactory = tfsFieldsSourceFactory ?? throw new ArgumentNullException(nameof(tfsFieldsSourceFactory));
            this.jiraFieldsSource = jiraFieldsSource ?? throw new ArgumentNullException(nameof(jiraFieldsSource));
        }

        [HttpPost]
        [Route]
        public IHttpActionResult AddMapping(Guid profileGuid, string jiraField, string tfsField, CancellationToken cancellationToken)
        {
            SyncProfile syncProfile = syncProfileService.Get(profileGuid);
            FieldMapping mapping = syncProfileService.AddMapping(syncProfile, jiraField, tfsField, cancellationToken);
            // The new mapping's flag is computed right away, so the client can mark it without
            // fetching the list again.
            FieldMappingResponse response = new FieldMappingResponse(mapping) { NeedsAttention = CheckIfFieldMappingNeedsAttention(mapping, new SynchronizationProfile(syncProfile)) };
            return Ok(response);
        }

        [HttpDelete]
        [Route("{mappingId}")]
        public IHttpActionResult DeleteMapping(Guid profileGuid, int mappingId, CancellationToken cancellationToken)
        {
            SyncProfile syncProfile = syncProfileService.Get(profileGuid);
            if (syncProfile == null)
            {
                return BadRequest($"Synchronization profile with guid {profileGuid} not found");
            }

            // The list is built from the profile that RemoveMapping returns, so it reflects the
            // removal.
            syncProfile = syncProfileService.RemoveMapping(syncProfile, mappingId);
            return Ok(ListFieldMappings(syncProfile, cancellationToken));
        }

        [HttpPut]
        [Route("{mappingId}/default")]
        public IHttpActionResult SetFieldMappingAsDefault(Guid profileGuid, int mappingId)
        {
            SyncProfile syncProfile = syncProfileService.Get(profileGuid);
            if (syncProfile == null)
            {
                return BadRequest($"Synchronization profile with guid {profileGuid} not found");
            }

            // Returns an empty 200 response, and the caller must reload the list to see the new
            // default.
            syncProfileService.SetFieldMappingAsDefault(syncProfile, mappingId);
            return Ok();
        }

        [HttpGet]
        [Route]
        public IHttpActionResult GetFieldsMappings(Guid profileGuid, CancellationToken cancellationToken)
        {
            SyncProfile syncProfile = syncProfileService.Get(profileGuid);
            if (syncProfile == null)
            {
                return BadRequest($"Synchronization profile with guid {profileGuid} not found");
            }

            return Ok(ListFieldMappings(syncProfile, cancellationToken));
        }
        
        [HttpGet]
        [Route("contains-user-mapping")]
        public IHttpActionResult ContainsUserMapping(Guid profileGuid)
        {
            SyncProfile syncProfile = syncProfileService.Get(profileGuid);
            if (syncProfile == null)
            {
                return BadRequest($"Synchronization profile with guid {profileGuid} not found");
            }

            // True when at least one mapping uses user mode; a profile with no mappings gives
            // false.
            return Ok(syncProfile.FieldMappings.Any(mapping => mapping.MappingMode == FieldMappingMode.User));
        }

        private FieldMappingListResponse ListFieldMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            // One skip set filters both the mapping list and the offered Jira fields. Status and
            // issue type therefore never appear on either side.
            ISet<string> jiraFieldsToSkip = new System.Collections.Generic.HashSet<string> { "###TFS4JIRA###.JIRA.Status", "issuetype", "###TFS4JIRA###.JIRA.subtask.issuetype" };
            SynchronizationProfile synchronizationProfile = new SynchronizationProfile(profile);
            return new FieldMappingListResponse
            {
                Mappings = GetFieldMappingList(jiraFieldsToSkip, synchronizationProfile),
                JiraFieldsNames = GetJiraFieldKeyNamePairs(jiraFieldsToSkip, profile),
                TfsFieldsNames = GetTfsFieldKeyNamePairs(synchronizationProfile, cancellationToken)
            };
        }

        private IReadOnlyCollection<KeyValuePair<string, string>> GetTfsFieldKeyNamePairs(
            SynchronizationProfile profile, CancellationToken cancellationToken)
        {
            // This asks TFS for the fields on every list request and honours the cancellation
            // token. The profile's work item type field and System.State are left out.
            return tfsFieldsSourceFactory
                .CreateFieldsSource(profile.TfsCredentials)
                .GetAllFields(profile.TfsProject, cancellationToken)
                .Where(field => !field.Key.Equals(profile.TfsWorkItemTypeField) && !field.Key.Equals("System.State")).ToArray();
        }

        private IReadOnlyCollection<FieldMappingResponse> GetFieldMappingList(ISet<string> jiraFieldsToSkip, SynchronizationProfile profile)
        {
            // Mappings are sorted by Jira field key so the list order stays stable between
            // requests.
            return profile.FieldMappings
                .Where(fm => !jiraFieldsToSkip.Contains(fm.JiraField))
                .OrderBy(fm => fm.JiraField)
                .Select(fieldMapping => new FieldMappingResponse(fieldMapping)
                        { NeedsAttention = CheckIfFieldMappingNeedsAttention(fieldMapping, profile) })
                .ToArray();
        }

        private IReadOnlyCollection<KeyValuePair<string, string>> GetJiraFieldKeyNamePairs(ISet<string> jiraFieldsToSkip, SyncProfile profile)
        {
            var jiraFieldsAvailableToMap = jiraFieldsSource.GetFieldsAvailableToMap(profile, true);
            return jiraFieldsAvailableToMap.Where(fm => !jiraFieldsToSkip.Contains(fm.Key)).ToArray();
        }

        private bool CheckIfFieldMappingNeedsAttention(FieldMapping fieldMapping, SynchronizationProfile synchronizationProfile)
        {
            // && binds tighter than ||, so this reads as value-mode-without-values, or user-mode
            // and no user mappings. Because of short-circuiting, the repository lookups and the
            // DataException only happen for user-mode mappings. Example: a user-mode mapping on a
            // profile with zero user mappings, where the default TFS user is RAISE_ERROR_VALUE,
            // gives true.
            return IsValueMappingAndNoMappingDefined(fieldMapping) || IsUserMapping(fieldMapping) && NoUserMappingDefined(synchronizationProfile);
        }

        private bool IsValueMappingAndNoMappingDefined(FieldMapping fieldMapping)
        {
            return FieldMappingMode.Value == fieldMapping.MappingMode && fieldMapping.ValueMappings.Count == 0;
        }

        private bool IsUserMapping(FieldMapping fieldMapping)
        {
            return FieldMappingMode.User == fieldMapping.MappingMode;
        }

        private bool NoUserMappingDefined(SynchronizationProfile syncProfile)
        {
            AssertProfileHasUserMappingConfigurationId(syncProfile);
            // Any stored user mapping clears the flag, whatever the defaults are.
            if (userMappingRepository.HasAnyMapping(syncProfile.UserMappingsConfigurationId.Value))
            {
                return false;
            }

            // With no user mappings, attention is needed unless both defaults avoid raising an
            // error.
            return !AreBothDefaultsSetNotToRaiseError(syncProfile);
        }

        private bool AreBothDefaultsSetNotToRaiseError(SynchronizationProfile syncProfile)
        {
            UserMappingsConfiguration mappingConfiguration = userMappingsConfigurationRepository.GetById(syncProfile.UserMappingsConfigurationId.Value);
            // Jira Cloud profiles are checked by the default account id, and other profiles by the
            // default username.
            return ValueConstants.RAISE_ERROR_VALUE != mappingConfiguration.DefaultTfsUserDisplayName &&
                   ValueConstants.RAISE_ERROR_VALUE != (syncProfile.JiraIsCloud ? mappingConfiguration.DefaultJiraAccountId : mappingConfiguration.DefaultJiraUsername);
        }

        private void AssertProfileHasUserMappingConfigurationId(SynchronizationProfile syncProfile)
        {
            // Throws a DataException when the optional id is None, which stops the request before
            // .Value is read in the callers.
            syncProfile.UserMappingsConfigurationId.IfNone(() => { throw new DataException(EXCEPTION_NO_USER_MAPPING_CONFIGURATION_ID); });
        }
    }
}
