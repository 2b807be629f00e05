/*
 * Declares two-way mapping between the internal integer direction and the SynchronizationDirection
 * enum; mapping back also takes an only-on-creation flag.
 */
using Synchronizer.WebApi.Contracts.Enums;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public interface ISynchronizationDirectionMapper
    {
        SynchronizationDirection MapInternalModelToSynchronizationDirectionDto(int internalModel);
  int MapSynchronizationDirectionDtoToInternalModel(
    SynchronizationDirection directionWithDoNotSync, bool mapOnlyOnNewItemCreation);
    }
}
