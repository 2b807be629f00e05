/*
 * Creates a SynchronizationContext for a sync profile. It wraps the profile entity, passes on the
 * caller's cached Jira field metadata and takes the current epoch from the injected clock. The
 * connector factory and config service are shared by every context it creates.
 */
using System;
using ZaldaLor.Synchronizer.Common.DateAndTime;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;

namespace ZaldaLor.Synchronizer.Services
{
    public class SynchronizationContextFactory : ISynchronizationContextFactory {
        /// <summary>
        /// Time comes from this injected clock, so a substituted ISystemClock controls the
        /// timestamp each context receives.
        /// </summary>
        private readonly System.Reactive.PlatformServices.ISystemClock clock;
        private readonly ITfsConnectorFactory tfsConnectorFactory;
        private readonly IConfigService configService;

        public SynchronizationContextFactory(
            System.Reactive.PlatformServices.ISystemClock clock, 
            ITfsConnectorFactory tfsConnectorFactory,
            IConfigService configService) {
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.tfsConnectorFactory = tfsConnectorFactory ?? throw new ArgumentNullException(nameof(tfsConnectorFactory));
            this.configService = configService ?? throw new ArgumentNullException(nameof(configService));
        }
        
        public SynchronizationContext Create(SyncProfile syncProfile, System.Collections.Generic.Dictionary<string, JiraFieldMeta> cachedJiraFieldsMetadata) {
            // Each call makes a new SynchronizationProfile wrapper. The metadata dictionary,
            // however, is passed by reference, so contexts built from the same dictionary share
            // it.
            return new SynchronizationContext(
                new SynchronizationProfile(syncProfile),
                cachedJiraFieldsMetadata,
                clock.GetEpoch(),
                tfsConnectorFactory,
                configService);
        }
    }
}
