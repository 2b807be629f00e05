/*
 * Serves link types for display. It opens its own TFS connection from the profile's credentials
 * and collection to get a WorkItemStore. It returns the directional link types plus those with
 * network topology, each paired with the names of its reverse and forward ends.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Models.Tfs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DomainWorkItemStore = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Tfs.TfsWorkItemStore;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Links
{
    public class TfsSoapLinkTypesViewSource : TfsSoapLinkTypesSource, ITfsLinkTypesViewSource
    {
        public TfsSoapLinkTypesViewSource(SynchronizationProfile synchronizationProfile)
        {
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException("synchronizationProfile");
            }
            var connectionFactory = new TfsSoapConnectionFactory();
            var configurationServer = connectionFactory.Create(synchronizationProfile.TfsCredentials);
            // Only the WorkItemStore is kept from the domain store wrapper, and the wrapper itself
            // is not held.
            WorkItemStore = new DomainWorkItemStore(synchronizationProfile.TfsCollection, configurationServer).WorkItemStore;
        }

        public IEnumerable<TfsLinkTypeWithLabels> GetAvailableItemsLinkTypes(CancellationToken cancellationToken)
        {
            // Arguments go in this order: reference name, reverse end name, forward end name.
            return WorkItemStore.WorkItemLinkTypes.Where(workItemLinkType => workItemLinkType.IsDirectional || workItemLinkType.LinkTopology == WorkItemLinkType.Topology.Network).Select(workItemLinkType => new TfsLinkTypeWithLabels(workItemLinkType.ReferenceName, workItemLinkType.ReverseEnd.Name, workItemLinkType.ForwardEnd.Name));
        }
    }
}
