/*
 * Copies a SOAP work item link type into a read-only ITfsWorkItemLinkType. It records the
 * reference name, both end names, and whether the topology is Network. Values are taken once at
 * construction.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models.Links
{
    public class TfsSoapWorkItemLinkType : ITfsWorkItemLinkType
    {
        public string ReferenceName { get; }
        public string ReversedEndName { get; }
        public string ForwardEndName { get; }
        public bool IsNetworkLinkType { get; }

        public TfsSoapWorkItemLinkType(WorkItemLinkType workItemLinkType)
        {
            ReferenceName = workItemLinkType.ReferenceName;
            ReversedEndName = workItemLinkType.ReverseEnd.Name;
            ForwardEndName = workItemLinkType.ForwardEnd.Name;
            // True only for Network topology; every other topology value gives false.
            IsNetworkLinkType = workItemLinkType.LinkTopology == WorkItemLinkType.Topology.Network;
        }
    }
}
