/*
 * Copies one stored status value pair into the API status entry: the Jira value, the TFS value,
 * and its default flag as IsPrimary.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class StatusValueMappingMapper : IValueMappingMapper<StatusValueMappingDto>
    {
        public StatusValueMappingDto Map(ValueMapping valueMapping)
        {
            return new StatusValueMappingDto
            {
                JiraValue = valueMapping.JiraValue,
                TfsValue = valueMapping.TfsValue,
                IsPrimary = valueMapping.IsDefault
            };
        }
    }
}
