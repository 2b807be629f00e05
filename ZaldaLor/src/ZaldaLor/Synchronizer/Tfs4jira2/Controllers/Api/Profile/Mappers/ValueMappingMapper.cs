/*
 * Turns a stored ValueMapping into the contract DTO by copying only its Jira and TFS values;
 * nothing else is carried over.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class ValueMappingMapper : IValueMappingMapper<ValueMappingDto>
    {
        public ValueMappingDto Map(ValueMapping valueMapping)
        {
            return new ValueMappingDto()
            {
                JiraValue = valueMapping.JiraValue,
                TfsValue = valueMapping.TfsValue
            };
        }
    }
}
