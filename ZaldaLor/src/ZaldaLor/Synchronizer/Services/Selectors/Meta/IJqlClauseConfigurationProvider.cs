using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Services.Selectors.Meta
{
    /// <summary>
    /// Provides jql clause field names for prefetching metadata.
    /// </summary>
    public interface IJqlClauseConfigurationProvider
    {
        /// <summary>
        /// Takes no arguments, so the clause list comes from configuration, not from Jira.
        /// </summary>
        IReadOnlyCollection<JqlFieldClause> GetJqlFieldClauses();
    }
}
