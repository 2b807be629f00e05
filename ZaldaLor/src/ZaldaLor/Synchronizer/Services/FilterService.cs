/*
 * Filters Jira issues (JSON tokens) and TFS work items against the profile's filters for that
 * side. Each filter reads the item's values for its field, Matches tests them with the filter's
 * operator, and Passes combines the results with All or Any. An item that fails is logged to
 * log4net and to the initial synchronization log, then dropped. Both public methods return
 * deferred LINQ queries, so filtering and logging happen only as the result is enumerated, and
 * again on every further enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Mapping;

namespace ZaldaLor.Synchronizer.Services
{
    /// <summary>
    /// Keeps the issues and work items that pass the profile's Jira or TFS filters: all of them or
    /// at least one, as the profile's matching says. Without filters of a side everything passes.
    /// Values are compared without regard to case. What is left out is logged as skipped.
    /// </summary>
    public class FilterService : IFilterService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FilterService));
        private readonly IInitialSyncLogService initialSyncLogService;

        public FilterService(IInitialSyncLogService initialSyncLogService)
        {
            this.initialSyncLogService = initialSyncLogService ?? throw new ArgumentNullException(nameof(initialSyncLogService));
        }

        public IEnumerable<JToken> FilterIssues(SyncProfile profile, IReadOnlyDictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<JToken> issues)
        {
            var filters = profile.SynchronizationFilters.Where(filter => filter.IsJiraFilter()).ToList();
            return issues.Where(issue => KeepOrLog(profile,
                Passes(filters, profile.JiraFilterMatching, filter => IssueValues(issue, filter.FieldId, jiraFieldsMeta)),
                $"Issue {issue["key"]} was skipped because it does not match the Jira filters of the profile."));
        }

        public IEnumerable<IItem> FilterWorkItems(SyncProfile profile, IEnumerable<IItem> workItems)
        {
            var filters = profile.SynchronizationFilters.Where(filter => filter.IsTfsFilter()).ToList();
            return workItems.Where(workItem => KeepOrLog(profile,
                Passes(filters, profile.TfsFilterMatching, filter => WorkItemValues(workItem, filter.FieldId)),
                $"Work item #{workItem.Id} was skipped because it does not match the TFS filters of the profile."));
        }

        private bool KeepOrLog(SyncProfile profile, bool keep, string skipMessage)
        {
            if (!keep)
            {
                Log.Info(skipMessage);
                initialSyncLogService.AddLog(profile, InitialSyncLogService.InitialSyncLogType.Skipped, skipMessage);
            }
            return keep;
        }

        private static bool Passes(List<SynchronizationFilter> filters, FilterMatching matching, Func<SynchronizationFilter, List<string>> valuesOf)
        {
            // With no filters on this side every item is kept; without this check, Any over an
            // empty list would drop every item.
            if (filters.Count == 0)
            {
                return true;
            }

            Func<SynchronizationFilter, bool> matches = filter => Matches(filter, valuesOf(filter));
            // Any setting other than AllFilters needs only one matching filter.
            return matching == FilterMatching.AllFilters ? filters.All(matches) : filters.Any(matches);
        }

        private static bool Matches(SynchronizationFilter filter, List<string> values)
        {
            var expected = filter.FieldValue ?? string.Empty;
            // An unset field counts as one empty value. Equals with an empty or null FieldValue
            // then matches it, and NotEquals with a non-empty value keeps it.
            if (values.Count == 0)
            {
                values.Add(string.Empty);
            }

            switch (filter.Operator)
            {
                case FilterOperator.Equals:
                    return values.Any(value => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase));
                // Negated operators require that no value matches. For the values Bug and Story,
                // NotEquals "story" fails because case is ignored.
                case FilterOperator.NotEquals:
                    return !values.Any(value => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase));
                case FilterOperator.StartsWith:
                    return values.Any(value => value.StartsWith(expected, StringComparison.OrdinalIgnoreCase));
                case FilterOperator.DoesntStartWith:
                    return !values.Any(value => value.StartsWith(expected, StringComparison.OrdinalIgnoreCase));
                case FilterOperator.Contains:
                    return values.Any(value => value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0);
                case FilterOperator.DoesntContain:
                    return !values.Any(value => value.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0);
                // An operator not listed here keeps the item.
                default:
                    return true;
            }
        }

        private static List<string> IssueValues(JToken issue, string fieldId, IReadOnlyDictionary<string, JiraFieldMeta> jiraFieldsMeta)
        {
            // A missing fields object, a missing field and a JSON null all give no values.
            var token = issue["fields"]?[fieldId];
            if (token == null || token.Type == JTokenType.Null)
            {
                return new List<string>();
            }

            if (jiraFieldsMeta != null && jiraFieldsMeta.TryGetValue(fieldId, out var fieldMeta))
            {
                // With field metadata the token is turned into strings by the same extraction the
                // Jira casters use when they read values.
                return JiraValues.ExtractStringListFromJiraValue(token, fieldMeta);
            }

            // Without metadata a string token is taken as it is and any other token as its JSON
            // text, so the number 3 gives "3".
            return new List<string> { token.Type == JTokenType.String ? token.Value<string>() : token.ToString() };
        }

        private static List<string> WorkItemValues(IItem workItem, string fieldId)
        {
            // A work item field gives at most one value, the ToString of what is stored; a missing
            // or null field gives none.
            var value = workItem.Fields.Contains(fieldId) ? workItem.Fields[fieldId] : null;
            return value == null ? new List<string>() : new List<string> { value.ToString() };
        }
    }
}
