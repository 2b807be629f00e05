/*
 * Builds the shared value-mapping configuration that the field, item-type, status and subtask
 * sections take from one stored field mapping. T is the struct type of the default actions, which
 * are built by DefaultBehaviourFactory. ValueMappingType is the per-value entry produced by the
 * injected value mapper.
 */
using System.Linq;
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Factories;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class MappingConfigurationMapper<T, ValueMappingType> :
        IMappingConfigurationMapper<T, ValueMappingType> where T : struct
    {
        private readonly IValueMappingMapper<ValueMappingType> valueMappingMapper;

        public MappingConfigurationMapper(IValueMappingMapper<ValueMappingType> valueMappingMapper)
        {
            this.valueMappingMapper = valueMappingMapper;
        }

        public MappingConfiguration<T, ValueMappingType> Map(FieldMapping fieldMapping)
        {
            return new MappingConfiguration<T, ValueMappingType>
            {
                MapOnlyOnCreation = IsMapOnlyOnCreation(fieldMapping),
                JiraDefaultActionOrValue = DefaultBehaviourFactory<T>.Create(fieldMapping.TfsDefaultValue),
                TfsDefaultActionOrValue = DefaultBehaviourFactory<T>.Create(fieldMapping.JiraDefaultValue),
                Mapping = fieldMapping.ValueMappings.Map(valueMappingMapper.Map).ToList(),
                MappingMode = fieldMapping.MappingMode
            };
        }

        /// <summary>
        /// True only for the three creation-only direction codes. For example,
        /// MapToTfsOnlyOnItemCreation gives true and a plain MapToTfsOnly code gives false; the
        /// direction mappers drop this distinction, so this flag is where it survives.
        /// </summary>
        private bool IsMapOnlyOnCreation(FieldMapping fieldMapping)
        {
            return fieldMapping.MappingDirection == (int)SynchronizationDirection.MapBothWaysOnlyOnItemCreation ||
                fieldMapping.MappingDirection == (int)SynchronizationDirection.MapToTfsOnlyOnItemCreation
                || fieldMapping.MappingDirection == (int)SynchronizationDirection.MapToJiraOnlyOnItemCreation;
        }
    }
}
