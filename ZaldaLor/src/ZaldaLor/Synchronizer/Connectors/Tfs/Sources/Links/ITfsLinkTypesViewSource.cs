/*
 * Adds to the subtask link types a list of available item link types that carry labels.
 */
using ZaldaLor.Synchronizer.Models.Tfs;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links
{
    public interface ITfsLinkTypesViewSource : ITfsLinkTypesSource
    {
        IEnumerable<TfsLinkTypeWithLabels> GetAvailableItemsLinkTypes(CancellationToken cancellationToken);
    }
}
