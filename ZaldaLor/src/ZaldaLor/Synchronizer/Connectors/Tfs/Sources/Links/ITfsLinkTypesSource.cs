/*
 * Lists the link types used for subtasks, each with a reference name and forward and reversed end
 * names.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links
{
    public interface ITfsLinkTypesSource
    {
        IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken);
    }
}
