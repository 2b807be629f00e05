/*
 * Keeps a work item's hyperlinks as RemoteLink values. It reads every Hyperlink in the given link
 * list when built and writes each new link back to that same list. Add keeps the two lists in
 * step: it skips a link already present and otherwise records a copy and appends a matching
 * Hyperlink.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapRemoteLinkCollection : IRemoteLinkCollection
    {
        /// <summary>
        /// The work item's non-generic link list can also hold other kinds of link, which the
        /// constructor skips with OfType.
        /// </summary>
        private readonly IList tfsSoapItemLinks;
        private readonly IList<RemoteLink> remoteLinkCollection;



        public TfsSoapRemoteLinkCollection()
        {
            this.tfsSoapItemLinks = new System.Collections.Generic.List<Hyperlink>();
            this.remoteLinkCollection = new System.Collections.Generic.List<RemoteLink>();
        }

        public TfsSoapRemoteLinkCollection(IList tfsSoapItemLinks)
        {
            this.tfsSoapItemLinks = tfsSoapItemLinks;
            remoteLinkCollection = new System.Collections.Generic.List<RemoteLink>();
            foreach (var link in this.tfsSoapItemLinks.OfType<Hyperlink>())
            {
                remoteLinkCollection.Add(new RemoteLink(link.Location));
            }
        }

        public void Add(RemoteLink remoteLink)
        {
            // Duplicate detection relies on List.Contains, which uses RemoteLink equality.
            if (remoteLinkCollection.Contains(remoteLink))
            {
                return;
            }
            remoteLinkCollection.Add(new RemoteLink(remoteLink));
            tfsSoapItemLinks.Add(new Hyperlink(remoteLink.Url));
        }

        public void AddRange(IEnumerable<RemoteLink> linkCollection)
        {
            foreach (var remoteLink in linkCollection)
            {
                Add(remoteLink);
            }
        }

        public IEnumerator<RemoteLink> GetEnumerator()
        {
            return remoteLinkCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
