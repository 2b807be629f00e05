using System.Collections.Generic;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using FilterMatching = ZaldaLor.Synchronizer.Domain.Entity.FilterMatching;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries
{
    /// <summary>
    /// Builds the JQL condition for older style filters.
    /// </summary>
    public interface IJqlBuilder
    {
        /// <summary>
        /// Full string "where" clause to put in JQL for web application legacy.
        /// There are options to match filter by Any filter or All filters.
        /// <see cref="WebLogic.Models.Profile.FilteringModel"/>
        /// </summary>
        /// <param name="filters">Collection of filters</param>
        /// <param name="jiraFilterMatching">Jira filtering selector - any filter or all filters</param>
        /// <param name="fieldsMetadata">Jira Metdatada fo all existing fields, also non-standard</param>
        string BuildLegacyFiltersConditions(
            IEnumerable<SynchronizationFilter> filters,
            FilterMatching jiraFilterMatching,
            IReadOnlyDictionary<string, JiraFieldMeta> fieldsMetadata);
    }
}
