/*
 * Turns a flat list of per-field filters into one JQL expression. Each Jira-compatible filter
 * becomes a field query from the injected factory. That query renders its condition through a
 * field condition builder holding the fields metadata. The rendered conditions are then joined by
 * a single logical operator chosen from the matching mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries
{
    public class JqlBuilder : IJqlBuilder
    {
        /// <summary>
        /// Creates the per-filter field query objects. The constructor rejects null, so later calls
        /// can use it without checks.
        /// </summary>
        private readonly IJiraFieldQueryFactory jiraFieldQueryFactory;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jiraFieldQueryFactory">Legacy field queries factory</param>
        public JqlBuilder(IJiraFieldQueryFactory jiraFieldQueryFactory)
        {
            this.jiraFieldQueryFactory = jiraFieldQueryFactory ?? throw new ArgumentNullException("jiraFieldQueryFactory");
        }

        private const string AND = "AND";
        private const string OR = "OR";
        
        /// <summary>
        /// Builds jql syntax from old filters
        /// </summary>
        /// <param name="filters">flat list of filters to build syntax from</param>
        /// <param name="jiraFilterMatching">jira filter matching logic</param>
        /// <param name="fieldsMetadata">metadata info</param>
        /// <returns>jql string</returns>
        public string BuildLegacyFiltersConditions(
            IEnumerable<SynchronizationFilter> filters,
            FilterMatching jiraFilterMatching,
            IReadOnlyDictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            var conditions = new List<string>();
            foreach (var filter in filters.Where(f => f.IsJiraJqlCompatibleFilter()))
            {
                // A new builder is made for each filter, and every one shares the same metadata
                // dictionary.
                IFieldConditionBuilder builder = 
                    new FieldConditionBuilder(fieldsMetadata);
                var fieldQuery = jiraFieldQueryFactory.CreateFieldQuery(filter.FieldId, filter.FieldName,
                    filter.FieldValue, filter.Operator);
            
                // A filter whose operator the field query does not support is dropped without any
                // message, so it narrows nothing.
                if (fieldQuery.SupportsOperator(filter.Operator))
                {
                    var condition = fieldQuery.BuildCondition(builder);
                    conditions.Add(condition);
                }
            }

            // AllFilters joins with AND, and every other matching value joins with OR. For
            // conditions A and B under AllFilters the result is "A AND B"; the conditions are not
            // wrapped individually.
            var operatorStr = jiraFilterMatching == FilterMatching.AllFilters ? AND : OR;
            
            // When no filter is usable the result is an empty string rather than null, and callers
            // test for blank text.
            if (!conditions.Any())
            {
                return string.Empty;
            }
            
            return string.Join(" " + operatorStr + " ", conditions);
        }
    }
}
