using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Synchronizer.WebApi.Contracts.Enums
{
    /// <summary>
    /// Operator of a field filter, in the order (and so with the numbers) of the stored filter
    /// operator.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum FilterOperator
    {
        None,
        Equals,
        NotEquals,
        StartsWith,
        DoesntStartWith,
        Contains,
        DoesntContain
    }
}
