/*
 * Builds the API status section from the stored status field mapping. The value-mapping
 * configuration, with StatusValueMappingDto entries, comes from the injected mapper, and the
 * direction comes from the plain direction mapper.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class StatusMappingMapper : IStatusMappingMapper
    {
        private readonly SynchronizationDirectionMapper synchronizationDirectionMapper;
        private readonly IMappingConfigurationMapper<StatusAction, StatusValueMappingDto> mappingConfigurationMapper;

        public StatusMappingMapper(
            SynchronizationDirectionMapper synchronizationDirectionMapper,
            IMappingConfigurationMapper<StatusAction, StatusValueMappingDto> mappingConfigurationMapper)
        {
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
            this.mappingConfigurationMapper = mappingConfigurationMapper;
        }

        public StatusMapping Map(FieldMapping fieldMapping)
        {
            return new StatusMapping
            {
                MappingConfiguration = mappingConfigurationMapper.Map(fieldMapping),
                Direction = synchronizationDirectionMapper.MapInternalModelToSynchronizationDirectionDto(fieldMapping.MappingDirection)
            };
        }
    }
}
