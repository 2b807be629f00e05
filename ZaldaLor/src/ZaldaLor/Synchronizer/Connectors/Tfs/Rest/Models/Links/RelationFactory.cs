/*
 * Builds TfsWorkItemRelation values from a destination work item URL and a link type, given either
 * as a bare type with a direction flag or as a reference name whose -Forward/-Reverse suffix
 * becomes that flag. The work item id is parsed from the last path segment of the URL.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Helpers;
using System;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class RelationFactory : IRelationFactory
    {
        public TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkType, bool isReversed)
        {
            string trimmedDestinationItemUrl = destinationItemUrl.TrimEndingSlash();
            int destinationItemId = ExtractDestinationItemId(trimmedDestinationItemUrl);
            return new TfsWorkItemRelation(trimmedDestinationItemUrl, destinationItemId, linkType, isReversed);

        }

        public TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkTypeReferenceName)
        {
            // For example, "System.LinkTypes.Hierarchy-Reverse" gives isReversed true and linkType
            // "System.LinkTypes.Hierarchy"; a name with neither suffix passes through unchanged as
            // forward.
            bool isReversed = linkTypeReferenceName.EndsWith("-Reverse");
            string linkType = isReversed ?
                linkTypeReferenceName.Replace("-Reverse", string.Empty) :
                linkTypeReferenceName.Replace("-Forward", string.Empty);
            return CreateTfsWorkItemRelation(destinationItemUrl, linkType, isReversed);

        }

        private int ExtractDestinationItemId(string destinationItemUrl)
        {
            int lastIndexOfSlash = destinationItemUrl.LastIndexOf("/", StringComparison.Ordinal);
            // A URL ending ".../workItems/42" yields 42; a non-numeric last segment makes
            // Convert.ToInt32 throw.
            return Convert.ToInt32(destinationItemUrl.Substring(lastIndexOfSlash + 1));
        }
    }
}
