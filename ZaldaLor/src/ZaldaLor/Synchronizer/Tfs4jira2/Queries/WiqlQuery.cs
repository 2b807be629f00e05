/*
 * Builds the WIQL query that selects work item ids and titles for a sync profile's project,
 * optionally limited to a changed-date window. Conditions are gathered in order (date bounds, the
 * filter group, then type and project from WiqlFilterTranslation), joined with AND and sorted by
 * ChangedDate ascending. A config flag, skipSynchronizationWithoutFilters, makes the query throw
 * MissingFiltersException when it would run without filters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries
{
    public class WiqlQuery
    {
        /// <summary>
        /// K writes the offset; after conversion to UTC, that is Z.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-ddTHH\\:mm\\:ssK";

        private readonly SyncProfile syncProfile;
        private readonly string projectName;
        private readonly DateTime newerThan;
        private readonly DateTime olderThan;
        /// <summary>
        /// Each instance creates its own ConfigService, which is read only for the safety-lock
        /// flag.
        /// </summary>
        private readonly IConfigService configService = new ConfigService();

        private static readonly ILog Log = LogManager.GetLogger(typeof(WiqlQuery));

        public WiqlQuery(SyncProfile syncProfile, string projectName)
        {
            this.syncProfile = syncProfile;
            this.projectName = projectName;
            // newerThan stays at DateTime.MinValue and olderThan is MaxValue;
            // AddConditionsForChangedDate reads both sentinels as no bound.
            this.olderThan = DateTime.MaxValue;
        }

        public WiqlQuery(SyncProfile syncProfile, string projectName, DateTime newerThan) : this(syncProfile,
            projectName, newerThan, DateTime.MaxValue)
        {
        }

        public WiqlQuery(SyncProfile syncProfile, string projectName, DateTime newerThan, DateTime olderThan)
        {
            this.syncProfile = syncProfile;
            this.projectName = projectName;
            this.newerThan = newerThan;
            this.olderThan = olderThan;
        }

        public static string GetQueryWithPrefix(string query)
        {
            return "SELECT [System.Id], [System.Title] FROM WorkItems WHERE " + query;
        }

        /// <summary>
        /// Lets a WiqlQuery be passed where a string is expected; the conversion applies filters,
        /// as ToString does.
        /// </summary>
        public static implicit operator string(WiqlQuery wiqlQuery)
        {
            return wiqlQuery.ToString();
        }

        public string ToString(IList<string> typeGroup)
        {
            var conditions = ConstructConditions(applyFilters: true, typeGroup: typeGroup);
            return GetQueryWithPrefix(string.Join(" AND ", conditions) + " ORDER BY [System.ChangedDate] ASC");
        }

        public override string ToString()
        {
            var conditions = ConstructConditions(applyFilters: true);
            return GetQueryWithPrefix(string.Join(" AND ", conditions) + " ORDER BY [System.ChangedDate] ASC");
        }

        public string ToStringWithoutFilters(IList<string> typeGroup = null)
        {
            // safety lock
            if (configService.Get("skipSynchronizationWithoutFilters", false))
            {
                throw new MissingFiltersException(
                    "No filters defined, should not get items without filters because of safety lock");
            }

            // Reached only when the safety-lock flag is unset; the conditions then cover dates,
            // types and project but no filters.
            var conditions = ConstructConditions(applyFilters: false, typeGroup: typeGroup);
            return GetQueryWithPrefix(string.Join(" AND ", conditions) + " ORDER BY [System.ChangedDate] ASC");
        }

        private string FormatDate(DateTime date)
        {
            // ToUniversalTime treats an Unspecified-kind value as local time before converting.
            return date.ToUniversalTime().ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        private IReadOnlyCollection<string> ConstructConditions(bool applyFilters, IList<string> typeGroup = null)
        {
            var conditions = new List<string>();

            // The order of appends sets the order of the AND terms: date bounds first, filters
            // next, type and project last.
            AddConditionsForChangedDate(conditions);

            if (applyFilters)
            {
                ApplyFilters(conditions);
            }

            WiqlFilterTranslation.GenerateAppendix(
                conditions, syncProfile, projectName, typeGroup);

            return conditions;
        }

        private void AddConditionsForChangedDate(ICollection<string> conditions)
        {
            // Both bounds are inclusive.
            if (newerThan != DateTime.MinValue)
            {
                conditions.Add("[System.ChangedDate] >= '" + FormatDate(newerThan) + "'");
            }

            if (olderThan != DateTime.MaxValue)
            {
                conditions.Add("[System.ChangedDate] <= '" + FormatDate(olderThan) + "'");
            }
        }

        private void ApplyFilters(ICollection<string> conditions)
        {
            LogFiltersConfiguration();

            string builtFilters;
            // A profile without a query-filter object uses the legacy filter list. With one, its
            // WIQL text is used only when Azure filtering is enabled; otherwise the filters count
            // as empty.
            if (syncProfile.SynchronizationQueryFilter == null)
            {
                Log.Debug("Using old filters to build WIQL query");
                builtFilters = WiqlFilterTranslation.Process(syncProfile.SynchronizationFilters, syncProfile.TfsFilterMatching);
            }
            else
            {
                Log.Debug("Using new filters to build WIQL query");
                var filterConfiguration = syncProfile.SynchronizationQueryFilter;
                builtFilters = filterConfiguration.AzureFilteringEnabled
                    ? filterConfiguration.WiqlFilterText : "";
            }

            // Whitespace-only text counts as no filter. Parentheses keep an OR inside the filter
            // text from escaping the surrounding AND chain.
            if (!string.IsNullOrWhiteSpace(builtFilters))
            {
                conditions.Add("(" + builtFilters + ")");
            }
            else
            {
                Log.Debug("Built WIQL filters are empty");
                // safety lock
                if (configService.Get("skipSynchronizationWithoutFilters", false))
                {
                    // Same safety lock as ToStringWithoutFilters: with the flag set, an empty
                    // filter result aborts instead of returning a query with no filter group.
                    throw new MissingFiltersException(
                        "Filters has not been set in WIQL query");
                }
            }
        }

        private void LogFiltersConfiguration()
        {
            // Only writes debug output describing which filter source is active; it changes no
            // state.
            if (syncProfile.SynchronizationQueryFilter == null)
            {
                Log.Debug("JQL/WIQL based filters configuration is not set");
            }
            else
            {
                Log.Debug(syncProfile.SynchronizationQueryFilter.AzureFilteringEnabled
                    ? "WIQL filters are enabled with filter query \""
                      + syncProfile.SynchronizationQueryFilter.WiqlFilterText + "\""
                    : "WIQL filters are disabled");
            }
        }
    }
}
