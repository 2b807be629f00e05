/*
 * Describes a work item link type, either built directly with fixed flags or read from the
 * attributes of the REST API's WorkItemRelationType. From it, the class derives whether the type
 * can act as a parent/child subtask link and whether it has network topology.
 */
using System;
using System.Web;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsWorkItemRelationType
    {
        public const string LINK_TREE_TYPE_TOPOLOGY = "tree";
        private const string LINK_NETWORK_TYPE_TOPOLOGY = "network";

        private bool IsEnabled { get; }
        private bool IsAcyclic { get; }
        private bool IsDirectional { get; }
        private string TopologyType { get; }

        public string ReferenceName { get; }
        public string EndName { get; }
        public bool IsForward { get; }

        /// <summary>
        /// A subtask link type must be enabled, acyclic and directional, and have tree topology;
        /// failing any one rejects it.
        /// </summary>
        public bool IsSubtaskLinkType => IsEnabled && IsAcyclic && IsDirectional && LINK_TREE_TYPE_TOPOLOGY.Equals(TopologyType);
        public bool HasNetworkTopology => LINK_NETWORK_TYPE_TOPOLOGY.Equals(TopologyType);

        /// <summary>
        /// Sets enabled, acyclic and directional to true, so here IsSubtaskLinkType depends only on
        /// topologyType being "tree".
        /// </summary>
        public TfsWorkItemRelationType(string referenceName, string endName, bool isForward, string topologyType)
        {
            ReferenceName = referenceName;
            EndName = endName;
            IsForward = isForward;
            TopologyType = topologyType;
            IsEnabled = true;
            IsAcyclic = true;
            IsDirectional = true;
        }

        public TfsWorkItemRelationType(WorkItemRelationType relationType)
        {
            // Convert.ToBoolean returns false for a null attribute value, so a null flag reads as
            // false.
            IsDirectional = Convert.ToBoolean(relationType.Attributes["directional"]);
            if (IsDirectional) {
                IsForward = Convert.ToBoolean(relationType.Attributes["isForward"]);
                ReferenceName = IsForward ?
                    relationType.ReferenceName.Replace("-Forward", string.Empty) :
                    relationType.ReferenceName.Replace("-Reverse", string.Empty);
            }
            else {
                // Non-directional types keep the full reference name and leave IsForward false.
                ReferenceName = relationType.ReferenceName;
            }
            EndName = relationType.Name;
            IsEnabled = Convert.ToBoolean(relationType.Attributes["enabled"]);
            IsAcyclic = Convert.ToBoolean(relationType.Attributes["acyclic"]);
            TopologyType = Convert.ToString(relationType.Attributes["topology"]);
        }
    }
}
