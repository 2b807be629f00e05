/*
 * Translates field-mapping direction codes between the stored integer form and the API
 * SynchronizationDirection enum. Stored codes come from two enums: plain directions and their
 * only-on-item-creation variants. Reading collapses each variant onto its plain direction, and
 * writing picks the variant back from a separate flag. A round trip therefore needs that flag,
 * which MappingConfigurationMapper derives from the same stored code.
 */
using Synchronizer.WebApi.Contracts;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class SynchronizationDirectionMapper : ISynchronizationDirectionMapper
    {
        public global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection MapInternalModelToSynchronizationDirectionDto(int internalModel)
        {
            // Both enums are switched on as ints in one switch, which compiles only while all six
            // codes are distinct. For example, a stored MapToJiraOnlyOnItemCreation code reads as
            // MapToJira. Any other code, a stored do-not-map code included, falls to the default
            // and reads as MapBothWaysBasedOnLastModified.
            switch (internalModel)
            {
                case (int)DatabaseSynchronizationDirection.MapBothWaysBasedOnLastModified:
                    return global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapBothWaysBasedOnLastModified;
                case (int)DatabaseSynchronizationDirection.MapToJiraOnly:
                    return global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapToJira;
                case (int)DatabaseSynchronizationDirection.MapToTfsOnly:
                    return global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapToTfs;
                case (int)SynchronizationDirection.MapBothWaysOnlyOnItemCreation:
                    return global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapBothWaysBasedOnLastModified;
                case (int)SynchronizationDirection.MapToJiraOnlyOnItemCreation:
                    return global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapToJira;
                case (int)SynchronizationDirection.MapToTfsOnlyOnItemCreation:
                    return global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapToTfs;
                default:
                    return global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapBothWaysBasedOnLastModified;
            }
        }

        /// <summary>
        /// The flag selects the creation-only code: MapToTfs with true gives
        /// MapToTfsOnlyOnItemCreation, and with false it gives MapToTfsOnly. An unlisted enum value
        /// stores the plain both-ways code whatever the flag.
        /// </summary>
        public int MapSynchronizationDirectionDtoToInternalModel(global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection direction, bool mapOnlyOnNewItemCreation)
        {
            switch (direction)
            {
                case global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapToJira:
                    if (mapOnlyOnNewItemCreation)
                    {
                        return (int)SynchronizationDirection.MapToJiraOnlyOnItemCreation;
                    }
                    return (int)DatabaseSynchronizationDirection.MapToJiraOnly;
                case global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapToTfs:
                    if (mapOnlyOnNewItemCreation)
                    {
                        return (int)SynchronizationDirection.MapToTfsOnlyOnItemCreation;
                    }
                    return (int)DatabaseSynchronizationDirection.MapToTfsOnly;
                case global::Synchronizer.WebApi.Contracts.Enums.SynchronizationDirection.MapBothWaysBasedOnLastModified:
                    if (mapOnlyOnNewItemCreation)
                    {
                        return (int)SynchronizationDirection.MapBothWaysOnlyOnItemCreation;
                    }
                    return (int)DatabaseSynchronizationDirection.MapBothWaysBasedOnLastModified;
                default:
                    return (int)DatabaseSynchronizationDirection.MapBothWaysBasedOnLastModified;
            }
        }
    }
}
