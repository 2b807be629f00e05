/*
 * Builds a TfsWorkItemRelation for a destination item URL in one of two ways: from a link type
 * plus a reversed flag, or from a link type reference name alone.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links
{
    public interface IRelationFactory
    {
        TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkType, bool isReversed);

        TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkTypeReferenceName);
    }
}
