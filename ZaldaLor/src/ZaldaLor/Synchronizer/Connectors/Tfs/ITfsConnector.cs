/*
 * Extends the generic connector with a getter for an ITfsLinkTypesSynchronizationSource.
 */
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public interface ITfsConnector : IConnector
    {
        ITfsLinkTypesSynchronizationSource GetLinkTypesSource();
    }
}
