/*
 * Rebuilds the single item type mapping of a sync profile from an API request. Clear removes the
 * stored mapping whose Jira field is "issuetype". SetUpInProfile then adds a new mapping from Jira
 * "issuetype" to the profile's TFS work item type field. It sets the mode and direction, stores
 * the default behaviours and finally adds each value pair.
 */
using System.Threading;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services
{
    public class ItemTypesService : IItemTypesService
    {
        private readonly ISyncProfileService syncProfileService;
        private readonly ISynchronizationDirectionMapper synchronizationDirectionMapper;

        public ItemTypesService(ISyncProfileService syncProfileService,
            ISynchronizationDirectionMapper synchronizationDirectionMapper)
        {
            this.syncProfileService = syncProfileService;
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
        }

        /// <summary>
        /// itemTypes and its MappingConfiguration must be non-null, since both are dereferenced
        /// below without checks.
        /// </summary>
        public void SetUpInProfile(SyncProfile syncProfile, ItemTypesMapping itemTypes, CancellationToken cancellationToken)
        {
            Clear(syncProfile);
            var itemTypesMapping = syncProfileService.AddMapping(syncProfile, "issuetype", syncProfile.TfsWorkItemTypeField, cancellationToken);
            SetUpModeAndDirection(syncProfile, itemTypesMapping, itemTypes);
            // A null result means there is no default. The Jira-side default goes to
            // SetMappingTfsDefault and the TFS-side default to SetMappingJiraDefault.
            var jiraDefaultBehavior = itemTypes.MappingConfiguration.JiraDefaultActionOrValue.GetInternalModelCastedActionOrValue();
            if (jiraDefaultBehavior != null)
            {
                syncProfileService.SetMappingTfsDefault(syncProfile, itemTypesMapping, jiraDefaultBehavior);
            }
            var tfsDefaultBehavior = itemTypes.MappingConfiguration.TfsDefaultActionOrValue.GetInternalModelCastedActionOrValue();
            if (tfsDefaultBehavior != null)
            {
                syncProfileService.SetMappingJiraDefault(syncProfile, itemTypesMapping, tfsDefaultBehavior);
            }
            itemTypes.MappingConfiguration.Mapping.ForEach(mapping =>
            {
                syncProfileService.AddValueMappingToMapping(syncProfile, itemTypesMapping, mapping.JiraValue, mapping.TfsValue, false);
            });
        }

        private void Clear(SyncProfile syncProfile)
        {
            var actualProfile = syncProfileService.Get(syncProfile.Guid);
            // Find returns only the first match. A profile with no field mappings, or with no item
            // type mapping, leaves nothing to remove.
            var itemTypesMapping = actualProfile.FieldMappings?.Find(mapping => mapping.JiraField == "issuetype");
            if (itemTypesMapping == null)
            {
                return;
            }
            syncProfileService.RemoveMapping(actualProfile, itemTypesMapping.Id);
        }

        private void SetUpModeAndDirection(SyncProfile syncProfile, FieldMapping itemTypesMapping, ItemTypesMapping itemTypesMappingDto)
        {
            var mode = itemTypesMappingDto.MappingConfiguration?.MappingMode ?? FieldMapping.DEFAULT_MAPPING_MODE;
            this.syncProfileService.SetMappingMode(syncProfile,
                itemTypesMapping,
                mode);
            // The mapper always receives true here, whatever the DTO contains, whereas
            // FieldsService passes the configuration's MapOnlyOnCreation value.
            this.syncProfileService.SetMappingDirection(syncProfile,
                itemTypesMapping,
                this.synchronizationDirectionMapper.MapSynchronizationDirectionDtoToInternalModel(itemTypesMappingDto.Direction, true));
        }
    }
}
