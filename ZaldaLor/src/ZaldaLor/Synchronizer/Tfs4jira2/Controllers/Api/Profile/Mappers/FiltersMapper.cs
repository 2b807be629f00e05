/*
 * Converts single sync filters between the stored profile model and the API contract in both
 * directions, and copies the newer query-based filter settings into their stored form.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using Synchronizer.WebApi.Contracts;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Controllers.Api.Profile.Mappers
{
    public class FiltersMapper : IFiltersMapper
    {
        public Filter Map(SynchronizationFilter filter)
        {
            return new Filter
            {
                Operator = (global::Synchronizer.WebApi.Contracts.Enums.FilterOperator)filter.Operator,
                FieldId = filter.FieldId,
                FieldValue = filter.FieldValue
            };
        }

        public SynchronizationFilter TransformToSynchronizationFilter(Filter filter, FilterType type)
        {
            return new SynchronizationFilter
            {
                Type = type,
                FieldId = filter.FieldId,
                FieldName = filter.FieldId,
                FieldValue = filter.FieldValue,
                Operator = (FilterOperator)filter.Operator
            };
        }

        public SynchronizationQueryFilter TransformToSynchronizationQueryFilter(SyncProfile syncProfile, QueryFilter queryFilter)
        {
            // Only the two enabled flags and the JQL and WIQL texts are copied; nothing is read
            // from the profile.
            return new SynchronizationQueryFilter
            {
                AzureFilteringEnabled = queryFilter.AzureFilteringEnabled,
                JiraFilteringEnabled = queryFilter.JiraFilteringEnabled,
                JqlFilterText = queryFilter.JqlFilterText,
                WiqlFilterText = queryFilter.WiqlFilterText,
            };
        }
    }
}
