/*
 * Builds the list of field-to-JQL-name clauses from the "jqlClausesSection" config section,
 * mapping each element to a JqlFieldClause. It falls back to a built-in list when the section, its
 * collection or its entries are missing.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using ZaldaLor.Synchronizer.Services.Selectors.Meta;

namespace ZaldaLor.Synchronizer.Configuration
{
    public class JqlClauseConfigurationProvider : IJqlClauseConfigurationProvider
    {
        public IReadOnlyCollection<JqlFieldClause> GetJqlFieldClauses()
        {
            // GetSection returns null for an absent section, which the null-conditional chain
            // turns into a null result rather than an exception.
            var section = (JqlClauseSection)ConfigurationManager.GetSection("jqlClausesSection");
            var jqlClauses = section?.JqlClauses?.OfType<JqlClauseElement>()
                .Select(Map)
                .ToArray();

            // An empty collection counts as absent, so a section with no entries still yields the
            // built-in list.
            if (jqlClauses != null && jqlClauses.Any()) return jqlClauses;

            return Default();
        }

        private JqlFieldClause Map(JqlClauseElement jqlClauseElement)
        {
            return new JqlFieldClause(jqlClauseElement.Key, jqlClauseElement.JqlName);
        }

        /// <summary>
        /// Fixed mapping used when config supplies none; for example, the key "watches" maps to the
        /// JQL name "watchers".
        /// </summary>
        private IReadOnlyCollection<JqlFieldClause> Default()
        {
            return new[]
            {
                new JqlFieldClause("attachment", "attachments"),
                new JqlFieldClause("components", "component"),
                new JqlFieldClause("fixVersions", "fixVersion"),
                new JqlFieldClause("issuelinks", "issueLink"),
                new JqlFieldClause("security", "level"),
                new JqlFieldClause("statuscategorychangedate", "statusCategoryChangedDate"),
                new JqlFieldClause("versions", "affectedVersion"),
                new JqlFieldClause("watches", "watchers")
            };
        }
    }
}
