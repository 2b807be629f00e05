using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Converts the status mapping of a profile into its web contract.
    /// </summary>
    public interface IStatusMappingMapper
    {
        StatusMapping Map(FieldMapping fieldMapping);
    }
}
