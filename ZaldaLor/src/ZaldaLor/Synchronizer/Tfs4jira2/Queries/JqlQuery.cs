/*
 * Builds the JQL search used to read Jira issues for one synchronization run. ToString assembles
 * conditions in order: the profile's filter text in parentheses, an optional issuetype restriction
 * and the project from BuildAppendix, then optional bounds on updated. These are joined with AND
 * and sorted by updated ascending. The filter text comes from the injected builder for legacy
 * field filters, or from the JQL text of the query filter object when one is set. BuildAppendix
 * and GetFullQuery are static, so the same project and issue-type conditions can be added to any
 * query without a context or date range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Web.WebPages;
using LanguageExt;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Utils;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries
{
    public class JqlQuery
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JqlQuery));

        /// <summary>
        /// Gives minute precision with a literally escaped colon. The invariant culture keeps the
        /// text independent of the machine's locale.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-dd HH\\:mm";
        /// <summary>
        /// An issue-type mapping whose default Jira value equals this marker is what allows the
        /// query to be narrowed to the mapped types.
        /// </summary>
        private const string SKIP_MAPPING = "-skip-";
        /// <summary>
        /// Created here rather than injected, and read on every ToString call for the empty-filters
        /// setting.
        /// </summary>
        private readonly IConfigService configService = new ConfigService();

        private readonly SynchronizationContext syncContext;

        private SyncProfile syncProfile => syncContext.SyncProfile;

        /// <summary>
        /// DateTime.MinValue and DateTime.MaxValue mean there is no lower or upper bound on
        /// updated.
        /// </summary>
        private readonly DateTime newerThan;
        private readonly DateTime olderThan;
        private readonly IJqlBuilder jqlBuider;

        public JqlQuery(SynchronizationContext syncContext, DateTime newerThan, DateTime olderThan, IJqlBuilder jqlBuider)
        {
            this.syncContext = syncContext ?? throw new ArgumentNullException(nameof(syncContext));
            this.newerThan = newerThan;
            this.olderThan = olderThan;
            this.jqlBuider = jqlBuider ?? throw new ArgumentNullException(nameof(jqlBuider));
        }

        /// <summary>
        /// Each conversion rebuilds the query, so it re-reads configuration and can throw
        /// MissingFiltersException or SynchronizationException.
        /// </summary>
        public static implicit operator string(JqlQuery jqlQuery)
        {
            return jqlQuery.ToString();
        }

        public override string ToString()
        {
            var conditions = ConstructConditions();

            // For example, filter "status = Open", project ABC, no issue-type restriction and no
            // date bounds give (status = Open) AND project = "ABC" ORDER BY updated ASC. Ascending
            // order returns the issues updated longest ago first.
            return String.Join(" AND ", conditions) + " ORDER BY updated ASC";
        }

        /// <summary>
        /// Wraps the given query in parentheses and appends the profile's issue-type and project
        /// conditions with AND. The parentheses stop operators inside the query from binding to the
        /// appended terms, and the result is trimmed.
        /// </summary>
        public static string GetFullQuery(SyncProfile syncProfile, string query) {
            var conditions = new List<string>();
            BuildAppendix(conditions, syncProfile);

            var appendix = "AND " + String.Join(" AND ", conditions);
            var fullQuery = (query.IsEmpty()) ? appendix : "(" + query + ") " + appendix;

            return fullQuery.Trim();
        }

        private List<string> ConstructConditions()
        {
            var conditions = new List<string>();
            LogFilterConfiguration(syncProfile);

            string filtersCondition;
            // A null query filter means the profile still uses field-by-field filters. A null
            // result from the builder is treated as no filter.
            if (syncProfile.SynchronizationQueryFilter == null)
            {
                Log.Debug("Using old filters to build JQL query");
                filtersCondition = jqlBuider.BuildLegacyFiltersConditions(
                    syncProfile.SynchronizationFilters, 
                    syncProfile.JiraFilterMatching, 
                    syncContext.FieldsMetadata) ?? "";
            } else {
                Log.Debug("Using new filters to build JQL query");
                var newFilter = syncProfile.SynchronizationQueryFilter;
                // With JQL filtering disabled, the stored text is ignored and the query gets no
                // filter condition.
                filtersCondition = (newFilter.JiraFilteringEnabled) ? newFilter.JqlFilterText : "";
            }

            if (!String.IsNullOrWhiteSpace(filtersCondition))
            {
                // The parentheses keep any OR inside the filter from spreading over the AND-joined
                // conditions that follow.
                conditions.Add("(" + filtersCondition + ")");
            }
            else
            {
                Log.Debug("Built JQL filters are empty");
                // An empty filter otherwise queries every issue in the project. This setting,
                // false by default, turns that case into a MissingFiltersException.
                if (configService.Get("skipSynchronizationWithoutFilters", false))
                {
                    throw new MissingFiltersException("Filters has not been set in JQL query");
                }
            }

            // Appended after the filter, so the project and type restrictions hold whatever the
            // filter text says.
            BuildAppendix(conditions, syncProfile);

            if (newerThan != DateTime.MinValue)
            {
                var dateStr = newerThan.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                conditions.Add($"updated >= \"{dateStr}\"");
            }

            if (olderThan != DateTime.MaxValue)
            {
                var dateStr = olderThan.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                conditions.Add($"updated <= \"{dateStr}\"");
            }

            return conditions;
        }

        /// <summary>
        /// Adds additional condition to query. 
        /// If issue types are mapped and there are no mappings for some of jira issue types and
        /// there is no type mappings fallback to define which type should be used, the issue types 
        /// are added to query to omit mentioned issue types
        /// </summary>
        public static void BuildAppendix(
            IList<string> conditions,
            SyncProfile syncProfile)
        {
            // For example, an issue-type ValueMap mapping to Jira values Bug and Story with
            // default -skip-, in project ABC, adds issuetype IN ("Bug", "Story") and then project
            // = "ABC".
            if (IsPossibleFilterByMappedIssueTypes(syncProfile))
            {
                var mappedIssueTypes = GetMappedTypesForQuery(syncProfile);
                // Narrowing is allowed but no Jira value is mapped, so the clause would match
                // nothing; this is raised as an error instead.
                if (mappedIssueTypes.IsNullOrEmpty())
                {
                    throw new SynchronizationException("There are no mapped values for Jira Issue Type mapping");
                }

                conditions.Add("issuetype IN (" +
                    string.Join(", ", mappedIssueTypes.Select((type) => "\"" + type + "\"")) +
                ")");
            }

            // Added in every case, so each query is limited to the profile's project.
            conditions.Add("project = \"" + syncProfile.JiraProject + "\"");
        }

        /// <summary>
        /// Narrowing needs at least one field mapping and an issue-type ValueMap mapping whose
        /// default is -skip-. When subtasks come from Jira, it also needs a subtask ValueMap
        /// mapping whose default is empty or -skip-. Otherwise the query is not restricted by type.
        /// </summary>
        private static bool IsPossibleFilterByMappedIssueTypes(SyncProfile syncProfile)
        {
            if (syncProfile.FieldMappings.IsNullOrEmpty())
            {
                return false;
            }
            if (IsSubtasksSynchronizationFromJiraEnabled(syncProfile) && !IsPossibleFilterWithSubtaskMapping(syncProfile))
            {
                return false;
            }

            return IsPossibleFilterWithIssueTypesMapping(syncProfile);
        }

        private static bool IsPossibleFilterWithIssueTypesMapping(SyncProfile syncProfile)
        {
            return syncProfile.FieldMappings
                .Any(DoesMappingOmitIssuesFromSync);
        }

        private static bool IsPossibleFilterWithSubtaskMapping(SyncProfile syncProfile)
        {
            return syncProfile.FieldMappings
                .Any(DoesMappingOmitSubtasksFromSync);
        }

        private static bool DoesMappingOmitIssuesFromSync(FieldMapping mapping)
        {
            return mapping.IsIssueTypeMapping
                && mapping.MappingMode == FieldMappingMode.ValueMap
                && SKIP_MAPPING.Equals(mapping.JiraDefaultValue);
        }

        private static bool DoesMappingOmitSubtasksFromSync(FieldMapping mapping)
        {
            // For subtasks, an empty default counts the same as the -skip- marker.
            return mapping.IsIssueSubtaskMapping
                && mapping.MappingMode == FieldMappingMode.ValueMap
                && (mapping.JiraDefaultValue.IsNullOrEmpty() || SKIP_MAPPING.Equals(mapping.JiraDefaultValue));
        }

        /// <summary>
        /// Issue types come first, then subtask types, but only when subtasks are read from Jira.
        /// Duplicates are kept.
        /// </summary>
        private static List<string> GetMappedTypesForQuery(SyncProfile syncProfile)
        {
            var mapped = new List<string>();

            var issueTypes = GetMappedIssueTypes(syncProfile);
            mapped.AddRange(issueTypes);

            if (IsSubtasksSynchronizationFromJiraEnabled(syncProfile))
            {
                var subtaskTypes = GetMappedSubtaskTypes(syncProfile);
                mapped.AddRange(subtaskTypes);
            }

            return mapped;
        }

        private static IEnumerable<string> GetMappedIssueTypes(SyncProfile syncProfile)
        {
            // FirstOrDefault returns null when no issue-type mapping exists. The Option conversion
            // turns that into None, which yields an empty list.
            Option<FieldMapping> mappedIssueTypes = syncProfile.FieldMappings
                .FirstOrDefault(mapping => mapping.IsIssueTypeMapping);

            return mappedIssueTypes.Some(mapping => 
                    mapping.ValueMappings.Select(valueMapping => valueMapping.JiraValue))
                .None(() => new List<string>());
        }

        private static IEnumerable<string> GetMappedSubtaskTypes(SyncProfile syncProfile)
        {
            Option<FieldMapping> mappedIssueTypes = syncProfile.FieldMappings
                .FirstOrDefault(mapping => mapping.IsIssueSubtaskMapping);

            return mappedIssueTypes.Some(mapping =>
                    mapping.ValueMappings.Select(valueMapping => valueMapping.JiraValue))
                .None(() => new List<string>());
        }

        /// <summary>
        /// JiraToTfs and Both mean subtasks are read from Jira, so their types must be queried too.
        /// </summary>
        private static bool IsSubtasksSynchronizationFromJiraEnabled(SyncProfile syncProfile)
        {
            return syncProfile.SubtaskSyncDirection.Equals(SubtaskSyncDirection.JiraToTfs) ||
                   syncProfile.SubtaskSyncDirection.Equals(SubtaskSyncDirection.Both);
        }

        /// <summary>
        /// Only logs. Whether the JQL text is actually used is decided again in
        /// ConstructConditions.
        /// </summary>
        private static void LogFilterConfiguration(SyncProfile syncProfile)
        {
            if (syncProfile.SynchronizationQueryFilter == null)
            {
                Log.Debug("JQL/WIQL based filters configuration is not set");
                return;
            }
            Log.Debug(syncProfile.SynchronizationQueryFilter.JiraFilteringEnabled
                        ? $"JQL filters are enabled with filter query \"{syncProfile.SynchronizationQueryFilter.JqlFilterText}\""
                        : "JQL filters are disabled");
        }
    }
}
