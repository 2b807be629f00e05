/*
 * Holds a work item's hyperlink relations as RemoteLink values, taken either from the relations of
 * a fetched item or added later. Links added through Add or AddRange are skipped when an equal
 * link is already held. Enumeration yields the links in insertion order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Utils;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Models
{

    public class TfsRestRemoteLinkCollection : IRemoteLinkCollection
    {
        private const string RELATION_TYPE = "Hyperlink";
        private readonly IList<RemoteLink> remoteLinksCollection = new List<RemoteLink>();

        public TfsRestRemoteLinkCollection()
        {
        }

        public TfsRestRemoteLinkCollection(IList<WorkItemRelation> relations)
        {
            // A null relations list leaves the collection empty instead of failing in the loop.
            if (relations.IsNull())
            {
                return;
            }

            foreach (var relation in relations)
            {
                // Only relations whose Rel is exactly "Hyperlink" are kept, compared
                // case-sensitively, and each becomes a link built from the relation's Url.
                // Relations taken here are not checked for duplicates.
                if (IsHyperLink(relation))
                {
                    this.remoteLinksCollection.Add(new RemoteLink(relation.Url));
                }
            }
        }

        public void Add(RemoteLink remoteLink)
        {
            // Duplicates are judged by RemoteLink's own equality. What gets stored is a RemoteLink
            // constructed from the argument, not the argument object itself.
            if (!this.remoteLinksCollection.Contains(remoteLink))
            {
                this.remoteLinksCollection.Add(new RemoteLink(remoteLink));
            }
        }

        public void AddRange(IEnumerable<RemoteLink> linkCollection)
        {
            foreach (var remoteLink in linkCollection)
            {
                Add(remoteLink);
            }
        }

        private bool IsHyperLink(WorkItemRelation relation)
        {
            return RELATION_TYPE.Equals(relation.Rel);
        }

        public IEnumerator<RemoteLink> GetEnumerator() => this.remoteLinksCollection.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
