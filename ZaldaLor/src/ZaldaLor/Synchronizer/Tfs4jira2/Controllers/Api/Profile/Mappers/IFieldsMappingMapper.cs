using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Converts a field mapping into its web contract.
    /// </summary>
    public interface IFieldsMappingMapper
    {
        FieldsMapping Map(FieldMapping fieldMapping);
    }
}
