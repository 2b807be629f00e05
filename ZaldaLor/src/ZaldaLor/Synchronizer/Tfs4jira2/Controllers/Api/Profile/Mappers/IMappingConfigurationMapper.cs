/*
 * Declares mapping an API field mapping into a MappingConfiguration. T must be a value type, and
 * ValueMappingType sets the kind of mapped value.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public interface IMappingConfigurationMapper<T, ValueMappingType> where T : struct
    {
        MappingConfiguration<T, ValueMappingType> Map(FieldMapping fieldMapping);
    }
}
