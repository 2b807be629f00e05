/*
 * Chooses how TFS users are listed for a profile. Cloud profiles get a REST-based provider backed
 * by a users view source. Other profiles get a SOAP-based provider that reads identities through
 * the SOAP connection factory and the config service.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Services.UserProviders.Tfs
{
    public class TfsUsersProviderFactory
    {
        private readonly ITfsUsersViewSourceFactory tfsUsersViewSourceFactory;
        private readonly IConfigService configService;
        private readonly ITfsSoapConnectionFactory tfsSoapConnectionFactory;

        public TfsUsersProviderFactory(ITfsUsersViewSourceFactory tfsUsersViewSourceFactory, IConfigService configService, ITfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            this.configService = configService;
            this.tfsSoapConnectionFactory = tfsSoapConnectionFactory;
            this.tfsUsersViewSourceFactory = tfsUsersViewSourceFactory;
        }

        public ITfsUsersProvider CreateUsersProvider(SynchronizationProfile synchronizationProfile)
        {
            var usersSource = tfsUsersViewSourceFactory.GetUsersSource(synchronizationProfile.TfsCredentials, configService);
            // TfsIsCloud alone decides the branch; the view source is requested before this check
            // for every profile but is handed only to the REST provider.
            if (synchronizationProfile.TfsIsCloud)
            {
                return new TfsRestUsersProvider(usersSource);
            }

            return new TfsSoapUsersProvider(tfsSoapConnectionFactory, configService);
        }
    }
}
