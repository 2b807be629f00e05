/*
 * Mapping parts of a profile setup, read and written as camel-cased JSON. Fields and subtasks use
 * SynchronizationDirectionWithDoNotSync, so they can be left unsynchronized (0). Item types and
 * statuses use SynchronizationDirection, which has no such value. Each value mapping wraps a
 * MappingConfiguration, and its TAction chooses the *Action enum for the Jira and TFS defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Synchronizer.WebApi.Contracts.Enums;

namespace Synchronizer.WebApi.Contracts
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class FieldsMapping
    {
        public string JiraFieldId { get; set; }

        public string TfsFieldId { get; set; }

        /// <summary>
        /// Stored as 0 to 3, so DoNotMap leaves this field pair out of synchronization.
        /// </summary>
        public SynchronizationDirectionWithDoNotSync Direction { get; set; }

        public bool IsPrimary { get; set; }

        /// <summary>
        /// For a value with no pair, the defaults can be Error, EmptyField or a fixed value.
        /// </summary>
        public MappingConfiguration<ValuesAction, ValueMappingDto> MappingConfiguration { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ItemTypesMapping
    {
        public SynchronizationDirection Direction { get; set; }

        public MappingConfiguration<ItemTypeAction, ValueMappingDto> MappingConfiguration { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class StatusMapping
    {
        public SynchronizationDirection Direction { get; set; }

        /// <summary>
        /// Status pairs add IsPrimary, and StatusAction offers only Error for an unmapped status.
        /// </summary>
        public MappingConfiguration<StatusAction, StatusValueMappingDto> MappingConfiguration { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SubtaskMapping
    {
        public string TfsLinkTypeForSubtasks { get; set; }

        public SynchronizationDirectionWithDoNotSync Direction { get; set; }

        /// <summary>
        /// SubtasksAction has only Skip.
        /// </summary>
        public MappingConfiguration<SubtasksAction, ValueMappingDto> MappingConfiguration { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class LinksMapping
    {
        /// <summary>
        /// Jira link types are numeric ids, while TFS link types are strings.
        /// </summary>
        public int JiraLinkTypeId { get; set; }

        public string TfsLinkTypeId { get; set; }

        public bool IsLinkDirectionInverted { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Hierarchy
    {
        public bool Enabled { get; set; }

        public int JiraDefaultLinkType { get; set; }

        public bool IsJiraDefaultLinkTypeInverted { get; set; }

        public bool UseEpicLinks { get; set; }
    }
}
