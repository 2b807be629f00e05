/*
 * Builds the API subtask section from the stored subtask issue-type field mapping plus the
 * profile's TFS link type for subtasks, which is why Map takes the whole profile.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class SubtaskMappingMapper : ISubtaskMappingMapper
    {
        private readonly SynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper;
        private readonly IMappingConfigurationMapper<SubtasksAction, ValueMappingDto> mappingConfigurationMapper;

        public SubtaskMappingMapper(
            SynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper,
            IMappingConfigurationMapper<SubtasksAction, ValueMappingDto> mappingConfigurationMapper)
        {
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
            this.mappingConfigurationMapper = mappingConfigurationMapper;
        }

        public SubtaskMapping Map(FieldMapping fieldMapping, SyncProfile syncProfile)
        {
            var mapping = new SubtaskMapping
            {
                TfsLinkTypeForSubtasks = syncProfile.TfsLinkTypeForSubtasks,
                Direction = synchronizationDirectionMapper.MapInternalModelToSynchronizationDirectionDto(fieldMapping.MappingDirection),
                MappingConfiguration = mappingConfigurationMapper.Map(fieldMapping)
            };
            return mapping;
        }
    }
}
