/*
 * Builds pieces of WIQL text from synchronization settings. Process turns the TFS-side filters
 * into one condition string joined by AND or OR. GenerateAppendix adds work item type and team
 * project restrictions to a caller's condition list. GetFullQuery combines a caller's query with
 * that appendix behind the SELECT prefix from WiqlQuery.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Mapping.WorkItem;
using ZaldaLor.Synchronizer.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.WebPages;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries
{
    public static class WiqlFilterTranslation
    {
        public static string Process(IEnumerable<SynchronizationFilter> filters, FilterMatching filterMatching)
        {
            // Filters of other types are ignored; if none remain, the result is empty, which
            // WiqlQuery treats as no filter.
            var supportedFilters = filters.Where(x => x.Type == FilterType.Tfs);

            if (!supportedFilters.Any())
            {
                return string.Empty;
            }

            var stringBuilder = new StringBuilder();
            // Example: State Equals Active and AreaPath Contains Proj\Team with AllFilters give
            // [System.State] = 'Active' AND [System.AreaPath] Under 'Proj\Team'.
            var conditions = supportedFilters.Select(x =>
                $"[{x.FieldId}] {TranslateFilterOperatorToWiqlOperator(x.Operator, x.FieldId)} '{EscapeWiqlValue(x.FieldValue)}'");

            stringBuilder.Append(string.Join($" {ResolveClauseBasedOnFilterMatching(filterMatching)} ", conditions));

            return stringBuilder.ToString();
        }

        public static void GenerateAppendix(ICollection<string> conditions, SyncProfile syncProfile, string projectName, IList<string> typeGroup = null)
        {
            // An explicit type group takes precedence over the profile's mapped types; with
            // neither, no type condition is added. The project condition is always appended last.
            if (!typeGroup.IsNullOrEmpty())
            {
                AddConditionsForMappedTypes(conditions, syncProfile, typeGroup);
            }
            else if (TfsWorkItemTypeHelper.IsPossibleFilterByMappedWorkItemTypes(syncProfile))
            {
                var mappedTypes = TfsWorkItemTypeHelper.GetMappedTypesForQuery(syncProfile);
                AddConditionsForMappedTypes(conditions, syncProfile, mappedTypes);
            }

            conditions.Add("[System.TeamProject] = '" + projectName + "'");
        }

        public static string GetFullQuery(SyncProfile syncProfile, string query, string projectName)
        {
            var contditions = new List<string>();
            GenerateAppendix(contditions, syncProfile, projectName);
            var appendixQuery = "AND " + string.Join(" AND ", contditions);
            // A non-empty query is wrapped in parentheses, so any OR inside it stays grouped
            // before the appended AND conditions.
            var appendQuery = query.IsEmpty() ? appendixQuery : "(" + query + ") " + appendixQuery;

            return WiqlQuery.GetQueryWithPrefix(appendQuery.Trim());
        }

        private static void AddConditionsForMappedTypes(ICollection<string> conditions, SyncProfile syncProfile, IList<string> mappedTypes)
        {
            // Throws rather than emit an empty IN list; a non-empty list gives, for example,
            // [field] IN ('Bug', 'Task').
            if (mappedTypes.IsNullOrEmpty())
            {
                throw new SynchronizationException("There are no mapped values for TFS Work Item Type mapping");
            }

            conditions.Add("[" + syncProfile.TfsWorkItemTypeField + "] IN (" + string.Join(", ", mappedTypes.Select(type => "'" + type + "'")) + ")");
        }

        private static string EscapeWiqlValue(string value)
        {
            // Doubling single quotes is WIQL's escape, so O'Neil becomes O''Neil; null stays null
            // and prints as nothing inside the quotes.
            return value?.Replace("'", "''");
        }

        private static string TranslateFilterOperatorToWiqlOperator(FilterOperator filterOperator, string fieldId)
        {
            // Path fields use Under and Not Under for Contains and DoesntContain; other operators
            // fall through to the general mapping.
            if (fieldId == "System.AreaPath" || fieldId == "System.IterationPath")
            {
                if (filterOperator == FilterOperator.Contains)
                {
                    return "Under";
                }

                if (filterOperator == FilterOperator.DoesntContain)
                {
                    return "Not Under";
                }
            }
            switch (filterOperator)
            {
                case FilterOperator.Equals:
                    return "=";
                case FilterOperator.NotEquals:
                    return "<>";
                // Both StartsWith forms are approximated by the Contains operators.
                case FilterOperator.StartsWith:
                    return "Contains";
                case FilterOperator.Contains:
                    return "Contains";
                case FilterOperator.DoesntContain:
                    return "Not Contains";
                case FilterOperator.DoesntStartWith:
                    return "Not Contains";
                default:
                    throw new ArgumentException($@"filter operator '{filterOperator}' is not recognized ");
            }
        }

        private static string ResolveClauseBasedOnFilterMatching(FilterMatching filterMatching)
        {
            switch (filterMatching)
            {
                // AnyFilters joins conditions with OR, and AllFilters with AND.
                case FilterMatching.AnyFilters:
                    return "OR";
                case FilterMatching.AllFilters:
                    return "AND";
                default:
                    throw new ArgumentException($"filter matching '{filterMatching}' is not recognized ");
            }
        }
    }
}
