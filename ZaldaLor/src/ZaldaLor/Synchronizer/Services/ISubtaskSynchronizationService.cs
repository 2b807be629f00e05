/*
 * Declares parent lookups for subtasks and linking or unlinking a work item to a parent work item
 * within a SynchronizationContext. A further lookup is named as skipping a single-level check.
 */
using System.Threading;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using System.Threading.Tasks;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ISubtaskSynchronizationService
    {
        Task<IItem> GetParentIfMappedAsSubtask(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
        /// <summary>
        /// This synchronous overload works on a Jira subtask JToken and is keyed by a SyncProfile
        /// rather than a context.
        /// </summary>
        JToken GetParentIfMappedAsSubtask(JToken subtask, SyncProfile syncProfile);
        Task LinkToParentAsync(IItem workItem, IItem parentWorkItem, SynchronizationContext context, CancellationToken cancellationToken);
        /// <summary>
        /// Synchronous, although it takes a CancellationToken.
        /// </summary>
        void UnlinkFromParent(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
        Task<IItem> GetParentWorkItemWithoutSingleLevelCheck(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
    }
}
