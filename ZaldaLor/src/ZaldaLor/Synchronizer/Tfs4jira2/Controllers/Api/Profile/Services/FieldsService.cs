/*
 * Replaces the ordinary field mappings of a sync profile with those in an API request.
 * SetUpInProfile first clears the stored mappings. For each DTO it then adds a mapping through
 * ISyncProfileService, marks it primary if requested, and sets its mode and direction. When a
 * mapping configuration is present, it also adds value mappings and default behaviours. Item type
 * and "###TFS4JIRA###"-prefixed mappings are left untouched.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public class FieldsService : IFieldsService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly ISynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper;

        public FieldsService(ISyncProfileService syncProfileService,
            ISynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper)
        {
            this.syncProfileService = syncProfileService;
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
        }

        public void SetUpInProfile(SyncProfile syncProfile, IReadOnlyCollection<FieldsMapping> fields, CancellationToken cancellationToken)
        {
            Clear(syncProfile);
            // A null collection leaves the profile with its ordinary field mappings removed and
            // nothing added.
            if (fields == null)
            {
                return;
            }

            foreach (var field in fields)
            {
                FieldMapping fieldMapping = syncProfileService.AddMapping(syncProfile, field.JiraFieldId, field.TfsFieldId, cancellationToken);
                // Marking a mapping as default needs the Id that AddMapping returned, so this step
                // must come after it.
                if (field.IsPrimary)
                {
                    syncProfileService.SetFieldMappingAsDefault(syncProfile, fieldMapping.Id);
                }
                SetUpModeAndDirection(syncProfile, fieldMapping, field);
                // Without a configuration, the mapping keeps only the mode and direction set
                // above. These fall back to the default mode and to MapOnlyOnCreation false.
                if (field.MappingConfiguration == null)
                {
                    continue;
                }
                field.MappingConfiguration.Mapping.ForEach(valueMappingDto =>
                {
                    syncProfileService.AddValueMappingToMapping(syncProfile, fieldMapping, valueMappingDto.JiraValue, valueMappingDto.TfsValue, false);
                });

                // A null result means the DTO gave neither an action nor a value, and no default
                // is stored. The Jira-side default is passed to SetMappingTfsDefault and the
                // TFS-side default to SetMappingJiraDefault.
                var jiraDefaultBehavior = field.MappingConfiguration.JiraDefaultActionOrValue.GetInternalModelCastedActionOrValue();
                if (jiraDefaultBehavior != null)
                {
                    syncProfileService.SetMappingTfsDefault(syncProfile, fieldMapping, jiraDefaultBehavior);
                }
                var tfsDefaultBehavior = field.MappingConfiguration.TfsDefaultActionOrValue.GetInternalModelCastedActionOrValue();
                if (tfsDefaultBehavior != null)
                {
                    syncProfileService.SetMappingJiraDefault(syncProfile, fieldMapping, tfsDefaultBehavior);
                }

            }
        }

        private void Clear(SyncProfile syncProfile)
        {
            // Mappings are read from the profile stored under the same Guid, not from the passed
            // object, so the removal reflects persisted state.
            SyncProfile actualProfile = syncProfileService.Get(syncProfile.Guid);
            // For example, a profile with Jira fields "summary", "issuetype" and "###TFS4JIRA###x"
            // loses only the "summary" mapping.
            actualProfile.FieldMappings?.Where(mapping => !mapping.JiraField.StartsWith("###TFS4JIRA###") && mapping.JiraField != "issuetype")
                .ForEach(mapping =>
                    {
                        // Value mappings are removed before their parent mapping.
                        mapping.ValueMappings.ForEach(valueMapping =>
                            syncProfileService.RemoveMapping(actualProfile, valueMapping.Id));
                        syncProfileService.RemoveMapping(actualProfile, mapping.Id);
                    });
        }

        private void SetUpModeAndDirection(SyncProfile syncProfile, FieldMapping fieldMapping, FieldsMapping fieldMappingDto)
        {
            var mode = fieldMappingDto.MappingConfiguration?.MappingMode ?? FieldMapping.DEFAULT_MAPPING_MODE;
            this.syncProfileService.SetMappingMode(syncProfile, fieldMapping, mode);
            // A DTO whose configuration sets MapOnlyOnCreation true passes true to the mapper, and
            // a missing configuration passes false.
            var mappingDirection = synchronizationDirectionMapper.MapSynchronizationDirectionDtoToInternalModel(fieldMappingDto.Direction, fieldMappingDto.MappingConfiguration?.MapOnlyOnCreation ?? false);
            this.syncProfileService.SetMappingDirection(syncProfile,
                fieldMapping,
                mappingDirection);
        }
    }
}
