/*
 * Builds a TFS connector for a synchronization profile, given a configuration service to use.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Connectors
{
    public interface ITfsConnectorFactory
    {
        ITfsConnector CreateTfsConnector(SynchronizationProfile synchronizationProfile, IConfigService configService);
    }
}
