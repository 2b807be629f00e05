/*
 * Builds the TFS connector for a synchronization profile. The profile's TfsIsCloud flag selects a
 * REST connector, which gets the fetchable factory, the REST connection factory and the config
 * service, or a SOAP connector, which gets only the SOAP connection factory.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Fetching;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Services;
using System;
using ZaldaLor.Synchronizer.Domain;

namespace ZaldaLor.Synchronizer.Connectors
{
    public class TfsConnectorFactory : ITfsConnectorFactory
    {
        private readonly FetchableFactory fetchableFactory;
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly ITfsSoapConnectionFactory tfsSoapConnectionFactory;

        /// <summary>
        /// All three dependencies are checked at construction, so a null one fails here, even
        /// though each connector uses only some of them.
        /// </summary>
        public TfsConnectorFactory(FetchableFactory fetchableFactory, ITfsRestConnectionFactory tfsRestConnectionFactory, ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            this.fetchableFactory = fetchableFactory ?? throw new ArgumentNullException(nameof(fetchableFactory));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.tfsSoapConnectionFactory = tfsSoapConnectionFactory ?? throw new ArgumentNullException(nameof(tfsSoapConnectionFactory));
        }

        public ITfsConnector CreateTfsConnector(SynchronizationProfile synchronizationProfile, IConfigService configService)
        {
            if (synchronizationProfile.TfsIsCloud)
            {
                return new TfsRestConnector(synchronizationProfile, fetchableFactory, tfsRestConnectionFactory, configService);
            }

            // fetchableFactory, tfsRestConnectionFactory and configService are not used on this
            // branch.
            return new TfsSoapConnector(synchronizationProfile, tfsSoapConnectionFactory);
        }
    }
}
