using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    /// <summary>
    /// Converts the subtask mapping of a profile into its web contract.
    /// </summary>
    public interface ISubtaskMappingMapper
    {
        SubtaskMapping Map(FieldMapping fieldMapping, SyncProfile syncProfile);
    }
}
