/*
 * Creates a TfsConfigurationServer from TFS credentials for the TFS client library.
 */
using Microsoft.TeamFoundation.Client;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;

namespace ZaldaLor.Synchronizer.Connectors.Tfs.Soap
{
    public interface ITfsSoapConnectionFactory
    {
        TfsConfigurationServer Create(TfsCredentials tfsCredentials);
    }
}
