/*
 * Query language names, which Json.NET writes as the strings Wiql and Jql instead of 0 and 1.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ZaldaLor.Synchronizer.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FilterQueryType
    {
        Wiql,
        Jql
    }
}
