using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Converts the item type mapping of a profile into its web contract.
    /// </summary>
    public interface IItemTypesMappingMapper
    {
        ItemTypesMapping Map(FieldMapping fieldMapping);
    }
}
