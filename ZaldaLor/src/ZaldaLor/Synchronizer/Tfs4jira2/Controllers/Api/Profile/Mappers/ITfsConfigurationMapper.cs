using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Converts the TFS connection settings of a profile into its web contract.
    /// </summary>
    public interface ITfsConfigurationMapper
    {
        TfsConfiguration Map(SyncProfile syncProfile);
    }
}
