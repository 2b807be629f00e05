/*
 * Runs link-type queries against a WorkItemStore supplied by the caller and adds a check of
 * whether a named link type has network topology.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using System.Linq;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Links
{
    public class TfsSoapLinkTypesSynchronizationSource : TfsSoapLinkTypesSource, ITfsLinkTypesSynchronizationSource
    {
        public TfsSoapLinkTypesSynchronizationSource(WorkItemStore workItemStore)
        {
            this.WorkItemStore = workItemStore;
        }

        public bool DoesLinkTypeHasNetworkTopology(string referenceName, CancellationToken cancellationToken)
        {
            // First throws InvalidOperationException when no link type has this reference name,
            // and the string match is ordinal and case-sensitive.
            return WorkItemStore.WorkItemLinkTypes.First(type => type.ReferenceName.Equals(referenceName)).LinkTopology == WorkItemLinkType.Topology.Network;
        }
    }
}
