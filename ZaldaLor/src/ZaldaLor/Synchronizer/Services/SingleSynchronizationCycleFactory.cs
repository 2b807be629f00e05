/*
 * Builds SingleSynchronizationCycle objects. It receives its collaborating services once, through
 * the constructor, and passes those same instances to each cycle it creates, together with the
 * SynchronizationContext for that run. The context is the only thing that changes between calls to
 * Create. Any state held inside the shared services is therefore seen by every cycle this factory
 * produces. Most dependencies are checked in the constructor, and a null one throws
 * ArgumentNullException at construction rather than failing later inside a running cycle.
 */
using System;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using ZaldaLor.Synchronizer.Utils;

namespace ZaldaLor.Synchronizer.Services {
    /// <summary>
    /// Holds no per-cycle state. Each call to Create is independent of the others apart from the
    /// service instances they share.
    /// </summary>
    public class SingleSynchronizationCycleFactory : ISingleSynchronizationCycleFactory
    {
        /// <summary>
        /// Typed as the concrete class rather than an interface, so only SynchronizationService or
        /// a subclass of it can be supplied here.
        /// </summary>
        private readonly SynchronizationService synchronizationService;
        private readonly ITfsService tfsService;
        private readonly IJiraService jiraService;
        private readonly IFilterService filterService;
        private readonly ISyncProfileService profileService;
        private readonly ICommentSynchronizationService commentsSynchronizer;
        private readonly ISynchronizationFactory synchronizationFactory;
        private readonly ISubtaskSynchronizationService subtaskSynchronizer;
        /// <summary>
        /// The field mappers are concrete classes as well, and each cycle receives both of them,
        /// one for each direction.
        /// </summary>
        private readonly FieldMapperToTfs fieldMapperToTfs;
        private readonly FieldMapperToJira fieldMapperToJira;
        private readonly ITfsLinksFilter tfsLinksFilter;
        private readonly IJiraSourceFactory jiraSourceFactory;
        private readonly IAnalytics analytics;
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;
        /// <summary>
        /// Another concrete type that is passed to each cycle unchanged.
        /// </summary>
        private readonly SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard;

        /// <summary>
        /// Parameters are taken by position when the container or caller builds the factory, so
        /// their order here matters. The assignments below follow a different order, which has no
        /// effect.
        /// </summary>
        public SingleSynchronizationCycleFactory(
            SynchronizationService synchronizationService, 
            ITfsService tfsService,
            IJiraService jiraService, 
            IFilterService filterService, 
            ISyncProfileService profileService, 
            ICommentSynchronizationService commentsSynchronizer,
            ISynchronizationFactory synchronizationFactory,
            ISubtaskSynchronizationService subtaskSynchronizer,
            FieldMapperToTfs fieldMapperToTfs,
            FieldMapperToJira fieldMapperToJira,
            IJiraSourceFactory jiraSourceFactory,
            ITfsLinksFilter tfsLinksFilter,
            IAnalytics analytics, 
            IAuthenticationFactory basicAuthenticationFactory,
            IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService,
            SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard)
        {
            this.synchronizationService = synchronizationService ?? throw new ArgumentNullException(nameof(synchronizationService));
            this.tfsService = tfsService ?? throw new ArgumentNullException(nameof(tfsService));
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.filterService = filterService ?? throw new ArgumentNullException(nameof(filterService));
            this.profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            this.commentsSynchronizer = commentsSynchronizer ?? throw new ArgumentNullException(nameof(commentsSynchronizer));
            this.synchronizationFactory = synchronizationFactory ?? throw new ArgumentNullException(nameof(synchronizationFactory));
            this.subtaskSynchronizer = subtaskSynchronizer ?? throw new ArgumentNullException(nameof(subtaskSynchronizer));
            this.fieldMapperToJira = fieldMapperToJira ?? throw new ArgumentNullException(nameof(fieldMapperToJira));
            this.fieldMapperToTfs = fieldMapperToTfs ?? throw new ArgumentNullException(nameof(fieldMapperToTfs));
            this.jiraSourceFactory = jiraSourceFactory ?? throw new ArgumentNullException(nameof(jiraSourceFactory));
            this.tfsLinksFilter = tfsLinksFilter ?? throw new ArgumentNullException(nameof(tfsLinksFilter));
            this.analytics = analytics ?? throw new ArgumentNullException(nameof(analytics));
            this.basicAuthenticationFactory = basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.remoteLinkPairingService = remoteLinkPairingService;
            this.synchronizationWithoutFiltersGuard = synchronizationWithoutFiltersGuard ?? throw new ArgumentNullException(nameof(synchronizationWithoutFiltersGuard));
        }

        /// <summary>
        /// Does not validate context; it is passed on unchanged as the first argument of the new
        /// cycle.
        /// </summary>
        public SingleSynchronizationCycle Create(SynchronizationContext context)
        {
            // The arguments are positional, so their order must match the
            // SingleSynchronizationCycle constructor. For example, fieldMapperToTfs comes before
            // fieldMapperToJira, and jiraSourceFactory comes before tfsLinksFilter. Swapping two
            // arguments of the same type would still compile but would wire the wrong service.
            return new SingleSynchronizationCycle(
                context, 
                synchronizationService, 
                tfsService, 
                jiraService, 
                filterService, 
                profileService, 
                commentsSynchronizer, 
                synchronizationFactory, 
                subtaskSynchronizer, 
                fieldMapperToTfs, 
                fieldMapperToJira, 
                jiraSourceFactory, 
                tfsLinksFilter, 
                analytics,
                basicAuthenticationFactory,
                remoteLinkPairingService,
                synchronizationWithoutFiltersGuard);
        }
    }
}
