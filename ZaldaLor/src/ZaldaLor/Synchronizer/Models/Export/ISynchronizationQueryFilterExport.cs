/*
 * The export shape of query filtering: an enabled flag and query text for each side, JQL for Jira
 * and WIQL for Azure.
 */
namespace ZaldaLor.Synchronizer.Models.Export
{
    public interface ISynchronizationQueryFilterExport
    {
        bool JiraFilteringEnabled { get; }
        string JqlFilterText { get; }
        bool AzureFilteringEnabled { get; }
        string WiqlFilterText { get; }
    }
}
