/*
 * Converts a default-behaviour DTO, which holds either a chosen action or a literal value, into
 * the single string the internal mapping model stores. Each public overload checks Action first
 * and, if it is set, maps the enum to a token: "-error-", "-skip-" or "-empty-". Otherwise it
 * returns Value unchanged, which may be null. The profile services treat a null result as meaning
 * there is no default to set.
 */
using Synchronizer.WebApi.Contracts;
using Synchronizer.WebApi.Contracts.Enums;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Extensions
{
    public static class DefaultBehaviourExtension
    {
        /// <summary>
        /// An Action takes precedence over Value. A behaviour with Action Error and Value "Medium"
        /// yields "-error-", while one with Action null and Value "Medium" yields "Medium".
        /// </summary>
        public static string GetInternalModelCastedActionOrValue(this DefaultBehaviour<ItemTypeAction> behaviour)
        {
            if (behaviour.Action != null)
            {
                return MapActionTypeDtoToInternalModel((ItemTypeAction)behaviour.Action);
            }

            return behaviour.Value;
        }

        public static string GetInternalModelCastedActionOrValue(this DefaultBehaviour<StatusAction> behaviour)
        {
            if (behaviour.Action != null)
            {
                return MapActionTypeDtoToInternalModel((StatusAction)behaviour.Action);
            }

            return behaviour.Value;
        }

        public static string GetInternalModelCastedActionOrValue(this DefaultBehaviour<SubtasksAction> behaviour)
        {
            if (behaviour.Action != null)
            {
                return MapActionTypeDtoToInternalModel((SubtasksAction)behaviour.Action);
            }

            return behaviour.Value;
        }

        public static string GetInternalModelCastedActionOrValue(this DefaultBehaviour<UsersAction> behaviour)
        {
            if (behaviour.Action != null)
            {
                return MapActionTypeDtoToInternalModel((UsersAction)behaviour.Action);
            }

            return behaviour.Value;
        }

        public static string GetInternalModelCastedActionOrValue(this DefaultBehaviour<ValuesAction> behaviour)
        {
            if (behaviour.Action != null)
            {
                return MapActionTypeDtoToInternalModel((ValuesAction)behaviour.Action);
            }

            return behaviour.Value;
        }

        /// <summary>
        /// Any item type action other than Error, including Skip, becomes "-skip-".
        /// </summary>
        private static string MapActionTypeDtoToInternalModel(ItemTypeAction action)
        {
            switch (action)
            {
                case ItemTypeAction.Error:
                    return "-error-";
                case ItemTypeAction.Skip:
                    return "-skip-";
                default:
                    return "-skip-";
            }
        }

        /// <summary>
        /// Status actions only distinguish Error, and every other action becomes "-skip-".
        /// </summary>
        private static string MapActionTypeDtoToInternalModel(StatusAction action)
        {
            switch (action)
            {
                case StatusAction.Error:
                    return "-error-";
                default:
                    return "-skip-";
            }
        }

        /// <summary>
        /// Every subtasks action maps to "-skip-", so the argument is not inspected.
        /// </summary>
        private static string MapActionTypeDtoToInternalModel(SubtasksAction action) => "-skip-";

        /// <summary>
        /// Users and values also support EmptyField, which maps to "-empty-". Other actions fall
        /// back to "-skip-".
        /// </summary>
        private static string MapActionTypeDtoToInternalModel(UsersAction action)
        {
            switch (action)
            {
                case UsersAction.Error:
                    return "-error-";
                case UsersAction.EmptyField:
                    return "-empty-";
                default:
                    return "-skip-";
            }
        }

        private static string MapActionTypeDtoToInternalModel(ValuesAction action)
        {
            switch (action)
            {
                case ValuesAction.Error:
                    return "-error-";
                case ValuesAction.EmptyField:
                    return "-empty-";
                default:
                    return "-skip-";
            }
        }
    }
}
