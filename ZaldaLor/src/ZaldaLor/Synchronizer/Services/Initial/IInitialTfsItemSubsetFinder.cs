using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Repositories;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services.Initial
{
    /// <summary>
    /// Finds subsets of TFS work items to synchronize in Initial Synchonization.
    /// Only active and resolved items are looked for in TFS and its smaller subsets are synchronized.
    /// </summary>
    public interface IInitialTfsItemSubsetFinder
    {
        /// <summary>
        /// Gets subsets of TFS issues to synchronize in initial synchonization.
        /// <see cref="Tfs4jira2.Jobs.InitialSync.SynchronizeInitialFromTfsJob"/>
        /// </summary>
        Task<IList<IItem>> GetItemsSubsetToSynchronizeAsync(
            SynchronizationContext context, CancellationToken cancellationToken);
    }
}
