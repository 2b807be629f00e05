/*
 * Lists the events of the mapping screen. Most button-click events have a matching action event
 * with the same name minus the suffix, but Edit and Default have none. There is also an event for
 * updating the mapping direction. Value mapping has a single data-loaded event.
 */
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Controllers
{
    public enum MappingEvents
    {
        Init,
        AddMappingButtonClicked,
        RemoveMappingButtonClicked,
        EditMappingButtonClicked,
        DefaultMappingButtonClicked,
        SetFallbackFromJiraToTfsClicked,
        SetFallbackFromTfsToJiraClicked,
        AddMapping,
        RemoveMapping,
        SetFallbackFromJiraToTfs,
        SetFallbackFromTfsToJira,
        UpdateMappingDirection,
    }

    public enum ValueMappingEvents
    {
        MappingDataLoaded
    }
}
