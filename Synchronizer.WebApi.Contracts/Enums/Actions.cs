using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Synchronizer.WebApi.Contracts.Enums
{
    /// <summary>
    /// What to do with an item whose type has no mapping. Stored as "-error-" / "-skip-".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ItemTypeAction
    {
        Error,
        Skip
    }

    /// <summary>
    /// What to do with a status that has no mapping. Stored as "-error-".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StatusAction
    {
        Error
    }

    /// <summary>
    /// What to do with a subtask whose type has no mapping; every action is stored as "-skip-".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SubtasksAction
    {
        Skip
    }

    /// <summary>
    /// What to do with a user that has no mapping. Stored as "-error-" / "-empty-".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum UsersAction
    {
        Error,
        EmptyField
    }

    /// <summary>
    /// What to do with a field value that has no mapping. Stored as "-error-" / "-empty-".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ValuesAction
    {
        Error,
        EmptyField
    }
}
