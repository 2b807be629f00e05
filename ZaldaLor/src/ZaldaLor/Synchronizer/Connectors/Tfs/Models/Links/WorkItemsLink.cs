/*
 * Describes a link to a destination item by destination id, link type and direction, with value
 * equality over those three values.
 */
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links
{
    public class WorkItemsLink : IItemsLink
    {
        public int DestinationItemId { get; }

        public string LinkType { get; }

        public bool IsReversedDirection { get; set; }

        public WorkItemsLink(int destinationItemId, string linkType, bool isReversedDirection)
        {
            DestinationItemId = destinationItemId;
            LinkType = linkType;
            IsReversedDirection = isReversedDirection;
        }

        /// <summary>
        /// Accepts any IItemsLink implementation, not only this class, and compares the same three
        /// values.
        /// </summary>
        public bool EqualToRelatedLink(IItemsLink itemsLink) =>
            itemsLink.DestinationItemId == DestinationItemId && itemsLink.LinkType.Equals(LinkType)
                                                             && itemsLink.IsReversedDirection ==
                                                             IsReversedDirection;

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so an instance of a subclass never equals an
            // instance of this class.
            if (obj.GetType() != GetType()) return false;
            return Equals((WorkItemsLink)obj);
        }

        /// <summary>
        /// Direction is left out of the hash. Links that differ only in direction share a hash but
        /// stay unequal, which still keeps equal objects hashing alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return (DestinationItemId.GetHashCode() * 397) ^ (LinkType != null ? LinkType.GetHashCode() : 0);
            }
        }

        private bool Equals(WorkItemsLink other)
        {
            return DestinationItemId == other.DestinationItemId && IsReversedDirection == other.IsReversedDirection &&
                   string.Equals(LinkType, other.LinkType);
        }
    }
}
