/*
 * An enumerable set of RemoteLink entries that accepts additions one at a time or as a whole
 * sequence, and exposes no removal.
 */
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Generic.Models
{
    public interface IRemoteLinkCollection : IEnumerable<RemoteLink>
    {
        void Add(RemoteLink remoteLink);

        void AddRange(IEnumerable<RemoteLink> linkCollection);
    }
}
