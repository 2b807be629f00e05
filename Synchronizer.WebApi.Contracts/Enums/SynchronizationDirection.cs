using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Synchronizer.WebApi.Contracts.Enums
{
    /// <summary>
    /// Direction of a profile or of a mapping that is always synchronized. The numbers are the
    /// stored direction codes (1 to Jira, 2 to TFS, 3 both ways), so a stored profile direction
    /// casts to this enum and back.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SynchronizationDirection
    {
        MapToJira = 1,
        MapToTfs = 2,
        MapBothWaysBasedOnLastModified = 3
    }
}
