/*
 * Lists the allowed TFS user identities through a synchronous call that takes a cancellation
 * token.
 */
using ZaldaLor.Synchronizer.Models.Tfs;
using System.Collections.Generic;
using System.Threading;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users
{
    public interface ITfsUsersSource
    {
        IEnumerable<TfsUserIdentity> AllowedUserIdentities(CancellationToken cancellationToken);
    }
}
