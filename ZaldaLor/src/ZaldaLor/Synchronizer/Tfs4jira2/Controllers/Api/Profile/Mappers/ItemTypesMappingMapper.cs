/*
 * Builds the API item-type section from the stored issue-type field mapping. It pairs the
 * mapping's direction with the value-mapping configuration produced by the injected mapper.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class ItemTypesMappingMapper : IItemTypesMappingMapper
    {
        private readonly SynchronizationDirectionMapper synchronizationDirectionMapper;
        private readonly IMappingConfigurationMapper<ItemTypeAction, ValueMappingDto> mappingConfigurationMapper;

        public ItemTypesMappingMapper(
            SynchronizationDirectionMapper synchronizationDirectionMapper,
            IMappingConfigurationMapper<ItemTypeAction, ValueMappingDto> mappingConfigurationMapper)
        {
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
            this.mappingConfigurationMapper = mappingConfigurationMapper;
        }

        public ItemTypesMapping Map(FieldMapping fieldMapping)
        {
            return new ItemTypesMapping
            {
                Direction = synchronizationDirectionMapper.MapInternalModelToSynchronizationDirectionDto(fieldMapping.MappingDirection),
                MappingConfiguration = mappingConfigurationMapper.Map(fieldMapping)
            };
        }
    }
}
