/*
 * Creates an ITfsUsersViewSource from TFS credentials together with a config service, and the
 * caller supplies both on every call.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public interface ITfsUsersViewSourceFactory
    {
        ITfsUsersViewSource GetUsersSource(TfsCredentials tfsCredentials, IConfigService configService);
    }
}
