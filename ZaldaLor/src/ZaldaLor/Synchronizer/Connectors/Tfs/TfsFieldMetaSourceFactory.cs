/*
 * Chooses the field-meta source by the profile's TfsIsCloud flag rather than by the credentials'
 * IsHostedTfs. The REST source gets the injected connection factory, the allowed-values factory
 * and the config service, while the SOAP source gets only the profile.
 */
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;
using System;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public class TfsFieldMetaSourceFactory
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;
        private readonly AllowedValuesSourceFactory allowedValuesSourceFactory;

        /// <summary>
        /// Both dependencies are required. A null one throws ArgumentNullException at construction,
        /// not when a source is first requested.
        /// </summary>
        public TfsFieldMetaSourceFactory(ITfsRestConnectionFactory tfsRestConnectionFactory, AllowedValuesSourceFactory allowedValuesSourceFactory)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            this.allowedValuesSourceFactory = allowedValuesSourceFactory ?? throw new ArgumentNullException(nameof(allowedValuesSourceFactory));
        }

        public ITfsFieldMetaSource GetFieldMetaSource(SynchronizationProfile synchronizationProfile, IConfigService configService)
        {
            if (synchronizationProfile.TfsIsCloud)
            {
                return new TfsRestFieldMetaSource(synchronizationProfile, tfsRestConnectionFactory, allowedValuesSourceFactory, configService);
            }

            // configService is not used on this branch.
            return new TfsSoapFieldMetaSource(synchronizationProfile);
        }
    }
}
