using System;
using System.Collections.Generic;
using System.Linq;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links
{
    /// <summary>
    /// Represents a link type that connects two work items.
    /// </summary>
    public class TfsRestWorkItemLinkType : ITfsWorkItemLinkType
    {
        #region properties

        public string ReferenceName { get; }

        /// <summary>
        /// Name of the end of the link type for reversed direction.
        /// </summary>
        public string ReversedEndName { get; private set; }

        /// <summary>
        /// Name of the end of the link type for forward direction.
        /// </summary>
        public string ForwardEndName { get; private set; }
        #endregion

        /// <summary>
        /// Initializes a new instance of TfsRestWorkItemLinkType, using the data from a group of TfsWorkItemRelationTypes.
        /// </summary>
        /// <param name="relationTypeGroup">Group of TFSWorkItemRelationTypes that have the same reference name.</param>
        public TfsRestWorkItemLinkType(IEnumerable<TfsWorkItemRelationType> relationTypeGroup)
        {
            // The group must be non-empty; First throws on an empty one.
            if (relationTypeGroup == null)
            {
                throw new ArgumentNullException(nameof(relationTypeGroup));
            }

            var tfsWorkItemRelationTypes = relationTypeGroup.ToList();
            // All entries share a reference name, so the first supplies it.
            var tfsWorkItemRelationType = tfsWorkItemRelationTypes.First();
            ReferenceName = tfsWorkItemRelationType.ReferenceName;

            SetupEndNamesForRelation(tfsWorkItemRelationTypes);
        }

        private void SetupEndNamesForRelation(ICollection<TfsWorkItemRelationType> tfsWorkItemRelationTypes)
        {
            // Topology is judged from the first entry only.
            if (tfsWorkItemRelationTypes.First().HasNetworkTopology)
            {
                SetupEndNamesForNetworkTopologyLinkType(tfsWorkItemRelationTypes);
            }
            else
            {
                SetupEndNamesForDirectionalLinkType(tfsWorkItemRelationTypes);
            }
        }

        private void SetupEndNamesForNetworkTopologyLinkType(ICollection<TfsWorkItemRelationType> tfsWorkItemRelationTypes)
        {
            // A network-topology type has one end serving both directions; more than one entry
            // means the grouping is inconsistent.
            if (tfsWorkItemRelationTypes.Count > 1)
            {
                throw new InvalidOperationException(
                    $"Relation with network topology supposed to be single, but found {tfsWorkItemRelationTypes.Count}.");
            }

            ForwardEndName = ReversedEndName = tfsWorkItemRelationTypes.First().EndName;
        }

        private void SetupEndNamesForDirectionalLinkType(IEnumerable<TfsWorkItemRelationType> tfsWorkItemRelationTypes)
        {
            // With several entries of the same direction, the last one wins; a missing direction
            // leaves that end name null.
            foreach (var tfsWorkItemRelationType in tfsWorkItemRelationTypes)
            {
                if (tfsWorkItemRelationType.IsForward)
                {
                    ForwardEndName = tfsWorkItemRelationType.EndName;
                }
                else
                {
                    ReversedEndName = tfsWorkItemRelationType.EndName;
                }
            }
        }
    }
}
