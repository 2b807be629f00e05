/*
 * Names which way a sync runs; the EnumMember values are the snake_case text written for each
 * direction.
 */
using System.Runtime.Serialization;

namespace ZaldaLor.Synchronizer.Analytics.Enums
{
    public enum SyncDirection
    {
        [EnumMember(Value = "azure_to_jira")]
        AzureToJira,

        [EnumMember(Value = "jira_to_azure")]
        JiraToAzure,

        [EnumMember(Value = "unknown")]
        Unknown
    }
}
