using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Converts a link type mapping into its web contract.
    /// </summary>
    public interface ILinksMappingMapper
    {
        LinksMapping Map(ItemsLinkTypesMapping mapping);
    }
}
