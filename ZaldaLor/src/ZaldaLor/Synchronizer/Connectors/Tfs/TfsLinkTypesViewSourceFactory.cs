/*
 * Chooses the link-types view source by the profile's TfsIsCloud flag. The cloud case uses the
 * injected REST connection factory, and the other case a SOAP source that needs only the profile.
 */
using ZaldaLor.Synchronizer.Common.Cache;
using ZaldaLor.Synchronizer.Common.Hash;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Sources;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest;
using ZaldaLor.Synchronizer.Connectors.Tfs.Rest.Sources.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap;
using ZaldaLor.Synchronizer.Connectors.Tfs.Soap.Sources.Links;
using ZaldaLor.Synchronizer.Connectors.Tfs.Sources.Links;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Services;
using System;
using System.Collections.Concurrent;using System.Collections.Generic;

namespace ZaldaLor.Synchronizer.Connectors.Tfs
{
    public class TfsLinkTypesViewSourceFactory
    {
        private readonly ITfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsLinkTypesViewSourceFactory(ITfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
        }

        public ITfsLinkTypesViewSource GetLinkTypesViewSource(SynchronizationProfile synchronizationProfile)
        {
            if (synchronizationProfile.TfsIsCloud)
            {
                // Only the profile's TfsCredentials are passed on, whereas the SOAP branch below
                // receives the whole profile.
                return new TfsRestLinkTypesViewSource(synchronizationProfile.TfsCredentials, tfsRestConnectionFactory);
            }

            return new TfsSoapLinkTypesViewSource(synchronizationProfile);
        }
    }
}
