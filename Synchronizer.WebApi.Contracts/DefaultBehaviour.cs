using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Synchronizer.WebApi.Contracts
{
    /// <summary>
    /// What a mapping does with a value it has no mapping for: either an action (T is one of the
    /// *Action enums) or a fixed default value.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class DefaultBehaviour<T> where T : struct
    {
        public T? Action { get; set; }

        public string Value { get; set; }
    }
}
