/*
 * Turns one stored field mapping into the API field-mapping entry. The two field ids and the
 * primary flag are copied as they are, the value-mapping settings come from the injected
 * configuration mapper, and the stored direction code is translated by the do-not-sync-aware
 * direction mapper.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class FieldsMappingMapper : IFieldsMappingMapper
    {
        /// <summary>
        /// Do-not-sync-aware variant, so a stored code outside the six known directions comes back
        /// as DoNotMap rather than as a sync direction.
        /// </summary>
        private readonly SynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper;
        private readonly IMappingConfigurationMapper<ValuesAction, ValueMappingDto> mappingConfigurationMapper;

        public FieldsMappingMapper(
            SynchronizationDirectionWithDoNotSyncMapper synchronizationDirectionMapper,
            IMappingConfigurationMapper<ValuesAction, ValueMappingDto> mappingConfigurationMapper)
        {
            this.synchronizationDirectionMapper = synchronizationDirectionMapper;
            this.mappingConfigurationMapper = mappingConfigurationMapper;
        }

        public FieldsMapping Map(FieldMapping fieldMapping)
        {
            return new FieldsMapping
            {
                JiraFieldId = fieldMapping.JiraField,
                TfsFieldId = fieldMapping.TfsField,
                MappingConfiguration = mappingConfigurationMapper.Map(fieldMapping),
                Direction = synchronizationDirectionMapper.MapInternalModelToSynchronizationDirectionDto(fieldMapping.MappingDirection),
                IsPrimary = fieldMapping.IsDefault
            };
        }
    }
}
