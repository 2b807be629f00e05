/*
 * The write side for items, where every member is asynchronous and cancellable. Comments,
 * attachments and saves work on a whole IItem, while deletion needs only an id and a type
 * reference name. Only comment creation returns results and takes a context. The alias picks the
 * synchronizer's SynchronizationContext over the System.Threading type, which is also in scope.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models.Comments;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Sinks
{
    public interface IItemsSink
    {
        Task<IEnumerable<CreateCommentResult>> CreateCommentsAsync(IItem item, SynchronizationContext context, CancellationToken cancellationToken);

        Task CreateAttachmentsAsync(IItem item, CancellationToken cancellationToken);

        /// <summary>
        /// saveMode defaults to null, so callers may leave it out.
        /// </summary>
        Task SaveAsync(IItem item, CancellationToken cancellationToken, string saveMode = null);

        Task DeleteAsync(int itemId, string workItemTypeReferenceName, CancellationToken cancellationToken);
    }
}
