using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Models;
using ZaldaLor.Synchronizer.Services.Jira.Meta;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Queries
{
    /// <summary>
    /// Builds JQL for filter translation.
    /// Uses date time translator and id mappings to transform
    /// item states, item types, etc. to Jira items
    /// </summary>
    public interface IJqlFilterTranslation
    {
        /// <summary>
        /// Builds the JQL for the profile's filters.
        /// </summary>
        string PrepareJql(SyncProfile syncProfile);
    }

}
