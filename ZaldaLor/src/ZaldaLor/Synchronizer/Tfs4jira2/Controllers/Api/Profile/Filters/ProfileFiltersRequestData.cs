/*
 * Request body for saving a profile's filters; the lower-case property names are bound and
 * serialized under exactly these names.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    public class ProfileFiltersRequestData
    {
        public bool jiraFilteringEnabled { get; set; }
        public string jqlFilterText { get; set; }
        public bool azureFilteringEnabled { get; set; }
        public string wiqlFilterText { get; set; }

        /// <summary>
        /// Copies the four values into a new, unsaved SynchronizationQueryFilter; query text is
        /// kept even when its side is disabled.
        /// </summary>
        public SynchronizationQueryFilter TransformToSynchronizationQueryFilter()
        {
            return new SynchronizationQueryFilter
            {
                JiraFilteringEnabled = jiraFilteringEnabled,
                JqlFilterText = jqlFilterText,
                AzureFilteringEnabled = azureFilteringEnabled,
                WiqlFilterText = wiqlFilterText
            };
        }
    }
}
