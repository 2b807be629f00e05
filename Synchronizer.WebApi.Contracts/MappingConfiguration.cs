using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Synchronizer.WebApi.Contracts
{
    /// <summary>
    /// Mode, defaults and value pairs of one field-like mapping. TAction is the *Action enum of the
    /// defaults, TValue the value pair type.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class MappingConfiguration<TAction, TValue> where TAction : struct
    {
        public int MappingMode { get; set; }

        public bool MapOnlyOnCreation { get; set; }

        public DefaultBehaviour<TAction> JiraDefaultActionOrValue { get; set; }

        public DefaultBehaviour<TAction> TfsDefaultActionOrValue { get; set; }

        public List<TValue> Mapping { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ValueMappingDto
    {
        public string JiraValue { get; set; }

        public string TfsValue { get; set; }
    }

    /// <summary>
    /// A status pair; IsPrimary marks the pair used as the default value mapping.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StatusValueMappingDto
    {
        public string JiraValue { get; set; }

        public string TfsValue { get; set; }

        public bool IsPrimary { get; set; }
    }
}
