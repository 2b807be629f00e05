/*
 * Does the same translation as SynchronizationDirectionMapper, but for the API enum that adds a
 * DoNotMap value; the field and subtask sections use it. Reading maps the six known codes like the
 * plain mapper but sends every other code to DoNotMap. Writing chooses creation-only codes by flag
 * and stores DoNotMap as its own code.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class SynchronizationDirectionWithDoNotSyncMapper : ISynchronizationDirectionWithDoNotSyncMapper
    {
        public SynchronizationDirectionWithDoNotSync MapInternalModelToSynchronizationDirectionDto(int internalModel)
        {
            // The stored DoNotMap code is not a case here, so it reaches the default and reads as
            // DoNotMap, which makes the round trip hold. An unknown code also reads as DoNotMap
            // rather than as a sync direction.
            switch (internalModel)
            {
                case (int)DatabaseSynchronizationDirection.MapBothWaysBasedOnLastModified:
                    return SynchronizationDirectionWithDoNotSync.MapBothWaysBasedOnLastModified;
                case (int)DatabaseSynchronizationDirection.MapToJiraOnly:
                    return SynchronizationDirectionWithDoNotSync.MapToJira;
                case (int)DatabaseSynchronizationDirection.MapToTfsOnly:
                    return SynchronizationDirectionWithDoNotSync.MapToTfs;
                case (int)SynchronizationDirection.MapBothWaysOnlyOnItemCreation:
                    return SynchronizationDirectionWithDoNotSync.MapBothWaysBasedOnLastModified;
                case (int)SynchronizationDirection.MapToJiraOnlyOnItemCreation:
                    return SynchronizationDirectionWithDoNotSync.MapToJira;
                case (int)SynchronizationDirection.MapToTfsOnlyOnItemCreation:
                    return SynchronizationDirectionWithDoNotSync.MapToTfs;
                default:
                    return SynchronizationDirectionWithDoNotSync.DoNotMap;
            }
        }

        /// <summary>
        /// For example, MapBothWaysBasedOnLastModified with true gives
        /// MapBothWaysOnlyOnItemCreation. DoNotMap ignores the flag and always stores the DoNotMap
        /// code, and any unlisted enum value falls back to the plain both-ways code.
        /// </summary>
        public int MapSynchronizationDirectionDtoToInternalModel(
            SynchronizationDirectionWithDoNotSync directionWithDoNotSync,
            bool mapOnlyOnNewItemCreation)
        {
            switch (directionWithDoNotSync)
            {
                case SynchronizationDirectionWithDoNotSync.MapToJira:
                    if (mapOnlyOnNewItemCreation)
                    {
                        return (int)SynchronizationDirection.MapToJiraOnlyOnItemCreation;
                    }
                    return (int)DatabaseSynchronizationDirection.MapToJiraOnly;
                case SynchronizationDirectionWithDoNotSync.MapToTfs:
                    if (mapOnlyOnNewItemCreation)
                    {
                        return (int)SynchronizationDirection.MapToTfsOnlyOnItemCreation;
                    }
                    return (int)DatabaseSynchronizationDirection.MapToTfsOnly;
                case SynchronizationDirectionWithDoNotSync.MapBothWaysBasedOnLastModified:
                    if (mapOnlyOnNewItemCreation)
                    {
                        return (int)SynchronizationDirection.MapBothWaysOnlyOnItemCreation;
                    }
                    return (int)DatabaseSynchronizationDirection.MapBothWaysBasedOnLastModified;
                case SynchronizationDirectionWithDoNotSync.DoNotMap:
                    return (int)DatabaseSynchronizationDirection.DoNotMap;
                default:
                    return (int)DatabaseSynchronizationDirection.MapBothWaysBasedOnLastModified;
            }
        }
    }
}
