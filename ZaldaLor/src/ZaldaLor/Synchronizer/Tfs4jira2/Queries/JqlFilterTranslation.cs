/*
 * Produces the JQL filter text for a sync profile from its legacy field filters, logging the
 * outcome. It keeps only the Jira-compatible filters and fetches the cached Jira fields metadata
 * through the Jira service. It then hands both to the JQL builder together with the profile's
 * filter matching mode.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries
{
    public class JqlFilterTranslation : IJqlFilterTranslation
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JqlFilterTranslation));

        /// <summary>
        /// Builds JQL query
        /// </summary>
        private IJqlBuilder jqlBuilder;

        /// <summary>
        /// Used to get JIRA fields meta data
        /// </summary>
        private IJiraService jiraService;

        /// <summary>
        /// Constructor
        /// </summary>
        public JqlFilterTranslation(
            IJqlBuilder jqlBuilder,
            IJiraService jiraService)
        {
            this.jqlBuilder = jqlBuilder;
            this.jiraService = jiraService;
        }

        /// <summary>
        /// Builds full JQL query from filters defined in syncProfile
        /// </summary>
        /// <param name="syncProfile">Holder for filters definitions</param>
        public string PrepareJql(SyncProfile syncProfile)
        {
            // Only Jira-compatible filters pass here. The builder applies the same test again, so
            // this list mainly lets the empty case be detected early.
            List<SynchronizationFilter> filtersForJira = syncProfile.SynchronizationFilters
                .Where(f => f.IsJiraJqlCompatibleFilter())
                .ToList();

            // With nothing to translate, the metadata fetch is skipped and an empty string is
            // returned.
            if (!filtersForJira.Any())
            {
                Log.Debug("No Jira filter to translate to JQL");
                return string.Empty;
            }
            
            var fieldsMetadata = 
                jiraService.GetCachedFieldsMetadata(syncProfile, null);
            var jql = jqlBuilder.BuildLegacyFiltersConditions(
                filtersForJira, syncProfile.JiraFilterMatching, fieldsMetadata);

            // Only the builder's output is logged. An empty result here means every compatible
            // filter had an operator its field query does not support.
            Log.Debug("Translated Jira filter to JQL: " + jql);

            return jql;
        }
    }
}
