using System;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links
{
    /// <summary>
    /// Specifies relation between work items.
    /// </summary>
    public class TfsWorkItemRelation
    {
        private const string RELATED_LINK = "System.LinkTypes.Related";
        public const string REVERSE_DIRECTION = "-Reverse";
        public const string FORWARD_DIRECTION = "-Forward";

        /// <summary>
        /// Suffix appended for directional types, e.g. Hierarchy reversed gives
        /// "System.LinkTypes.Hierarchy-Reverse".
        /// </summary>
        private string LinkDirection => IsReversed ? REVERSE_DIRECTION : FORWARD_DIRECTION;

        private bool Directional { get; }
        public int DestinationItemId { get; }
        public string LinkType { get; }
        public bool IsReversed { get; }
        public string LinkTypeReferenceName { get; }
        public string DestinationItemUrl { get; }

        /// <summary>
        /// Constructs an instance of WorkItemRelation based on destination url, destination item id, link type and direction of the link.
        /// </summary>
        /// <param name="destinationItemUrl">String value of URL to the destination item.</param>
        /// <param name="destinationItemId">Item ID of the destination item in the link.</param>
        /// <param name="linkType">String value, type of the relation that connects the items.</param>
        /// <param name="isReversed">True if direction of the relation is reversed in respect to the origin item.</param>
        public TfsWorkItemRelation(string destinationItemUrl, int destinationItemId, string linkType, bool isReversed)
        {
            DestinationItemUrl = destinationItemUrl;
            DestinationItemId = destinationItemId;
            LinkType = linkType;
            IsReversed = isReversed;
            // Related is the one type treated as undirected, so its reference name gets no suffix.
            Directional = !RELATED_LINK.Equals(linkType);
            LinkTypeReferenceName = Directional ? LinkType + LinkDirection : LinkType;
        }
    }
}
