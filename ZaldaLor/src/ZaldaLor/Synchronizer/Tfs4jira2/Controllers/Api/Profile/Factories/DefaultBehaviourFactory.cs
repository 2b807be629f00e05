/*
 * Turns a stored default-behaviour string into a DefaultBehaviour<T>. The three special constants
 * and null become an enum action of type T. Any other string is kept as the literal Value.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Factories
{
    using ZaldaLor.Synchronizer;
    using global::Synchronizer.WebApi.Contracts;
    using System;

    public class DefaultBehaviourFactory<T> where T : struct
    {
        public static DefaultBehaviour<T> Create(string value)
        {
            // A non-null result means the string named an action, so only Action is set. Otherwise
            // the raw string is stored in Value and Action is left unset.
            var actionType = MapInternalModelToActionTypeDto<T>(value);
            if (actionType.HasValue)
            {
                return new DefaultBehaviour<T>
                {
                    Action = actionType
                };
            }
                return new DefaultBehaviour<T>
                {
                    Value = value
                };
            
        }

        private static K? MapInternalModelToActionTypeDto<K>(String internalModel) where K : struct
        {
            switch (internalModel)
            {
                case ValueConstants.RAISE_ERROR_VALUE:
                    K actionTypeRaiseError;
                    Enum.TryParse("Error",out actionTypeRaiseError);
                    return actionTypeRaiseError;
                case ValueConstants.EMPTY_VALUE:
                    K actionTypeEmpty;
                    Enum.TryParse("EmptyField",out actionTypeEmpty);
                    return actionTypeEmpty;

                case ValueConstants.SKIP_VALUE:
                    K actionTypeDoNothing;
                    Enum.TryParse("Skip", out actionTypeDoNothing);
                    return actionTypeDoNothing;
                // A null string yields default(K), not null. Create therefore treats null as an
                // action and sets Action to the enum's default member.
                case null:
                    return default(K);
                default:
                    return null;
            }
        }
    }
}
