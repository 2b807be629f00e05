/*
 * Reports which user the TFS configuration server connection is authenticated as, wrapped in a
 * TfsUserIdentity.
 */
using System;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Models.Tfs;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Users
{
    public class TfsSoapAuthorizedIdentitySource : ITfsAuthorizedIdentitySource
    {
        private readonly TfsConfigurationServer tfsConfigurationServer;

        public TfsSoapAuthorizedIdentitySource(TfsConfigurationServer tfsConfigurationServer)
        {
            if (tfsConfigurationServer == null)
            {
                throw new ArgumentNullException(nameof(tfsConfigurationServer));
            }

            this.tfsConfigurationServer = tfsConfigurationServer;
        }

        public TfsUserIdentity GetAuthorizedTfsIdentity()
        {
            try
            {
                return new TfsUserIdentity(tfsConfigurationServer.AuthorizedIdentity);
            }
            catch (TeamFoundationServerUnauthorizedException ex)
            {
                // Callers only need to handle the standard UnauthorizedAccessException. Only the
                // message is carried over, not the original exception or its stack trace.
                throw new UnauthorizedAccessException(ex.Message);
            }
        }
    }
}
