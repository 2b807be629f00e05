/*
 * Adds to the subtask link types a check, by reference name, of whether a link type has network
 * topology.
 */
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links
{
    public interface ITfsLinkTypesSynchronizationSource : ITfsLinkTypesSource
    {
        bool DoesLinkTypeHasNetworkTopology(string referenceName, CancellationToken cancellationToken);
    }
}
