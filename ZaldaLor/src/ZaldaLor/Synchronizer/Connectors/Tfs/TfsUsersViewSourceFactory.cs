/*
 * Always returns a REST users view source, whatever kind of TFS server the credentials point to,
 * and gives it the injected connection factory and the config service.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Users;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Users;
using ZaldaLor.Synchronizer.Services;
using System;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public class TfsUsersViewSourceFactory : ITfsUsersViewSourceFactory
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsUsersViewSourceFactory(ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public ITfsUsersViewSource GetUsersSource(TfsCredentials tfsCredentials, IConfigService configService)
        {
            // There is no hosted or on-premises check here, unlike the neighbouring factories.
            return new TfsRestUsersViewSource(tfsCredentials, tfsRestConnectionFactory, configService);
        }
    }
}
