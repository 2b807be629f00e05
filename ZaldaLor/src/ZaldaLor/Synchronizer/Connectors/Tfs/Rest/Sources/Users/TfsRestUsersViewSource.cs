/*
 * Gives views the allowed TFS user identities by loading graph users page by page on every
 * request, with no caching.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.Services.Graph.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Models.Tfs;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Users
{
    public class TfsRestUsersViewSource : TfsRestUsersSource, ITfsUsersViewSource
    {
        public TfsRestUsersViewSource(TfsCredentials tfsCredentials, ITfsRestConnectionFactory tfsRestConnectionFactory, IConfigService configService)
            : base(tfsCredentials, tfsRestConnectionFactory, configService)
        {
        }

        /// <summary>
        /// Unlike the synchronization source, the caller's token goes to the paged load, so a slow
        /// load can be cancelled.
        /// </summary>
        protected override IEnumerable<TfsUserIdentity> FindAllAllowedUserIdentities(CancellationToken cancellationToken)
        {
            return GetAllowedIdentities(PagedGraphUsersFactory(cancellationToken));
        }
    }
}
