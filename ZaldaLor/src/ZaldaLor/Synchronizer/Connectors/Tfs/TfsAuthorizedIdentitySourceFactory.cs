/*
 * Chooses how authorized identities are read. Hosted TFS gets a REST source built from the
 * credentials. Otherwise a SOAP connection is obtained from the given factory and wrapped in a
 * SOAP source.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Users;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public static class TfsAuthorizedIdentitySourceFactory
    {
        public static ITfsAuthorizedIdentitySource CreateTfsAuthorizedIdentitySource(TfsCredentials tfsCredentials, ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            if (tfsCredentials.IsHostedTfs)
            {
                return new TfsRestAuthorizedIdentitySource(tfsCredentials);
            }

            // The connection is obtained here, before the source exists, so a connection failure
            // surfaces from this call.
            var tfsConnection = tfsSoapConnectionFactory.Create(tfsCredentials);

            return new TfsSoapAuthorizedIdentitySource(tfsConnection);
        }
    }
}
