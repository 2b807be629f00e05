/*
 * Keeps an ordered list of remote links and enumerates it in the order the links were added.
 */
using System.Collections;
using System.Collections.Generic;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace ZaldaLor.Synchronizer.Connectors.Jira.Models
{
    public class JiraRemoteLinkCollection : IRemoteLinkCollection
    {
        private readonly IList<RemoteLink> remoteLinkCollection;

        public JiraRemoteLinkCollection()
        {
            this.remoteLinkCollection = new List<RemoteLink>();
        }

        /// <summary>
        /// Appends the given instance without any duplicate check.
        /// </summary>
        public void Add(RemoteLink remoteLink)
        {
            this.remoteLinkCollection.Add(remoteLink);
        }

        /// <summary>
        /// Skips each link the list already contains, as judged by RemoteLink's equality through
        /// Contains. For every other link it stores a new RemoteLink constructed from it, not the
        /// passed instance.
        /// </summary>
        public void AddRange(IEnumerable<RemoteLink> linkCollection)
        {
            foreach (var remoteLink in linkCollection)
            
            {
                if (!this.remoteLinkCollection.Contains(remoteLink))
                {
                    this.Add(new RemoteLink(remoteLink));
                }
            }

        }

        public IEnumerator<RemoteLink> GetEnumerator()
        {
            return this.remoteLinkCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
