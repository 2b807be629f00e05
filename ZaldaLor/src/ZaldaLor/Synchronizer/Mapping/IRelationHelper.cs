/*
 * Finds the index of a link among an item's relations asynchronously, returning a nullable int. It
 * also lists an item's TfsWorkItemRelation objects synchronously.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Mapping
{
    public interface IRelationHelper
    {
        Task<int?> GetRelationIndex(int itemId, IItemsLink link, CancellationToken cancellationToken);

        IEnumerable<TfsWorkItemRelation> GetTfsWorkItemRelations(IItem item);
    }
}
