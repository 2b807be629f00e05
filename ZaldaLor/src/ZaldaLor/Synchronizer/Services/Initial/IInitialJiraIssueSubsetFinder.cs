using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services.Selectors;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries;
using ZaldaLor.Synchronizer.Tfs4jira2.Queries.FieldQueries;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;
using ZaldaLor.Synchronizer.Utils.Jira;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    /// <summary>
    /// Finds subsets of Jira issues to synchronize in Initial Synchonization.
    /// </summary>
    public interface IInitialJiraIssueSubsetFinder
    {
        /// <summary>
        /// Gets subsets of Jira issues to synchronize in initial synchonization.
        /// <see cref="SynchronizeInitialFromJiraJob.UpdateMappings"/>
        /// </summary>
        Task<IList<JToken>> GetIssuesSubsetToSynchronizeAsync(
            SynchronizationContext context, CancellationToken cancellationToken);
    }
}
