using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Synchronizer.WebApi.Contracts
{
    /// <summary>
    /// Direction of something that may also be left unsynchronized (fields, subtasks, comments,
    /// attachments, hyperlinks). The numbers are the stored direction codes (0 do not synchronize,
    /// 1 to Jira, 2 to TFS, 3 both ways), so a stored profile setting casts to this enum and back.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SynchronizationDirectionWithDoNotSync
    {
        DoNotMap = 0,
        MapToJira = 1,
        MapToTfs = 2,
        MapBothWaysBasedOnLastModified = 3
    }
}
