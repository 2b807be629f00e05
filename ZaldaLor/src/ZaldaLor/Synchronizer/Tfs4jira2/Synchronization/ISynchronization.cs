/*
 * Declares one synchronization step over a Jira issue and work item pair in a given direction. The
 * step asynchronously returns a pair of the same types, within a context and with cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public interface ISynchronization
    {
        Task<Tuple<IJiraIssue, IItem>> Synchronize(Tuple<IJiraIssue, IItem> pairToSynchronize,
			SynchronizationDirection synchronizationDirection,
            SynchronizationContext context,
            CancellationToken cancellationToken);
    }
}
