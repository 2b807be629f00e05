/*
 * Declares a connector contract that joins the generic IConnector with IDisposable and adds access
 * to a source of link types.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Common;
using ZaldaLor.Synchronizer.Connectors.Generic;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using ZaldaLor.Synchronizer.Domain;
using System;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public interface TfsConnector : IConnector, IDisposable
    {
        ITfsLinkTypesSynchronizationSource GetLinkTypesSource();
    }


}
