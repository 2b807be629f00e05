/*
 * Outgoing shape of a query filter, with lower-case names and the entity Id exposed as id.
 */
using System;
using ZaldaLor.Synchronizer.Domain.Entity;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Filters
{
    public class SynchronizationQueryFilterResponse
    {
        public Guid id { get; set; }
        public bool jiraFilteringEnabled { get; set; }
        public string jqlFilterText { get; set; }
        public bool azureFilteringEnabled { get; set; }
        public string wiqlFilterText { get; set; }

        /// <summary>
        /// Copies Id and the four filter values; for the unsaved filter GET builds from older
        /// filters, id is whatever default the new entity carries.
        /// </summary>
        public SynchronizationQueryFilterResponse(SynchronizationQueryFilter synchronizationQueryFilter)
        {
            id = synchronizationQueryFilter.Id;
            jiraFilteringEnabled = synchronizationQueryFilter.JiraFilteringEnabled;
            jqlFilterText = synchronizationQueryFilter.JqlFilterText;
            azureFilteringEnabled = synchronizationQueryFilter.AzureFilteringEnabled;
            wiqlFilterText = synchronizationQueryFilter.WiqlFilterText;
        }
    }
}
