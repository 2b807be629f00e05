using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Synchronizer.WebApi.Contracts.Enums
{
    /// <summary>
    /// State of a profile. The first three numbers are the stored profile states (draft, disabled,
    /// enabled); REMOVED is the state a migrated profile is created in.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProfileState
    {
        DRAFT = 0,
        DISABLED = 1,
        ENABLED = 2,
        REMOVED = 3
    }
}
