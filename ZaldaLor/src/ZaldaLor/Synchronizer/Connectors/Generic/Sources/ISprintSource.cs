/*
 * Gives the labelled allowed values of a tree-path field in one project. The call is scoped by a
 * synchronization profile and takes a cancellation token.
 */
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Sources
{
    public interface ISprintSource
    {
        IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(
            string projectId,
            string fieldName,
            SynchronizationProfile synchronizationProfile,
            CancellationToken cancellationToken);
    }
}
