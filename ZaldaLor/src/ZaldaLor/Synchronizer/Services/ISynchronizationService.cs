/*
 * Declares per-item synchronization in both directions, starting from either an issue key or a
 * work item id. It also declares forced-sync and already-changed marks, each stored per profile
 * Guid and item id.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using System.Threading;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public interface ISynchronizationService
    {
        /// <summary>
        /// Starting from an issue key, returns an IItem. The out list of string and int pairs must
        /// be assigned before returning.
        /// </summary>
        IItem SynchronizeIssue(string issueKey, SynchronizationContext context,
            out List<Tuple<string, int>> createdPairs, CancellationToken cancellationToken);

        /// <summary>
        /// Mirrors SynchronizeIssue for a work item id, and returns a JToken.
        /// </summary>
        JToken SynchronizeWorkItem(string workItemId, SynchronizationContext context,
            out List<Tuple<string, int>> createdPairs, CancellationToken cancellationToken);

        bool IsIssueMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey);
        bool IsWorkItemMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId);
        void MarkIssueForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey);
        void MarkWorkItemForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId);
        void MarkWorkItemAsAlreadyChanged(Guid synchronizationProfileGuid, string workItemId);
        IEnumerable<IItem> RemoveWorkitemsToSkip(IEnumerable<IItem> workitems, SynchronizationContext context, CancellationToken cancellationToken);
        /// <summary>
        /// Takes no profile Guid, unlike the marking methods.
        /// </summary>
        void ClearForcedSync();
    }
}
