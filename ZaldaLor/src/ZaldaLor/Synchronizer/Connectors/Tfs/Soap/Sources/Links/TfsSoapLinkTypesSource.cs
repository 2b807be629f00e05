/*
 * Lists the link types that can model parent and subtask relations: active, non-circular,
 * directional ones with tree topology, each wrapped as TfsSoapWorkItemLinkType. Subclasses must
 * set WorkItemStore before the query is used.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Links
{
    public abstract class TfsSoapLinkTypesSource : ITfsLinkTypesSource
    {
        protected WorkItemStore WorkItemStore;

        public IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken)
        {
            // Deferred: the filter runs each time the result is enumerated, and the token is not
            // consulted.
            return WorkItemStore.WorkItemLinkTypes
                .Where(type => type.IsActive && type.IsNonCircular && type.IsDirectional && type.LinkTopology == WorkItemLinkType.Topology.Tree)
                .Select(type => new TfsSoapWorkItemLinkType(type));
        }
    }
}
