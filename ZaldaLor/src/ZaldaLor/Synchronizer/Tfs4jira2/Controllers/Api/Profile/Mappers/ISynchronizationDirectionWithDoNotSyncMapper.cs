/*
 * Declares the same two-way integer mapping for the SynchronizationDirectionWithDoNotSync enum,
 * again with an only-on-new-item-creation flag when mapping back.
 */
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public interface ISynchronizationDirectionWithDoNotSyncMapper
    {
        SynchronizationDirectionWithDoNotSync MapInternalModelToSynchronizationDirectionDto(int internalModel);

        int MapSynchronizationDirectionDtoToInternalModel(
          SynchronizationDirectionWithDoNotSync directionWithDoNotSync, bool mapOnlyOnNewItemCreation);
    }
}
