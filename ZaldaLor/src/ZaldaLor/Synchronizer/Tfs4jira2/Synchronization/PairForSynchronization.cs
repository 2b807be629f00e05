/*
 * Runs one Jira issue and TFS work item pair through a chain of synchronization steps, then saves
 * both sides and, if enabled, synchronizes comments. The constructor takes the TFS source, sink
 * and attachment source from the context's TfsConnector, builds a JiraSink, and creates the
 * attachment step once for the pair. Synchronize builds a fresh step list on each call: links
 * first, then remote links, hierarchy and attachments as the profile enables them. Each step
 * receives the pair returned by the previous one, so order matters. A step that throws is logged,
 * and the chain goes on with the last pair that was returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Enricher;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Hierarchy;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Mergerer;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class PairForSynchronization
    {
        /// <summary>
        /// Only jiraSource is checked for null here; synchronizationContext and
        /// attachmentSynchronizationFactory are dereferenced directly. The remaining dependencies
        /// are stored as given.
        /// </summary>
        public PairForSynchronization(SynchronizationContext synchronizationContext, IItem workItem, IJiraIssue jiraIssue, ICommentSynchronizationService commentsSynchronizer,IJiraSource jiraSource, ISynchronizationFactory attachmentSynchronizationFactory, IAuthentication jiraAuthentication, IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService)
        {
            synchronizationProfile = synchronizationContext.SynchronizationProfile;
            jiraSink = new JiraSink(synchronizationProfile, jiraAuthentication);
            tfsSource = synchronizationContext.TfsConnector.GetItemsSource();
            tfsSink = synchronizationContext.TfsConnector.GetItemsSink();
            this.synchronizationContext = synchronizationContext;
            // This must run before the attachment step is created below, because that step reads
            // this source's AttachmentFileSizeLimit.
            tfsAttachmentSource = synchronizationContext.TfsConnector.GetAttachmentSource();
            this.workItem = workItem;
            this.jiraIssue = jiraIssue;
            this.commentsSynchronizer = commentsSynchronizer;
            this.jiraSource = jiraSource ?? throw new ArgumentNullException(nameof(jiraSource));
            this.remoteLinkPairingService = remoteLinkPairingService;
            // The attachment step is built once per pair, so repeated Synchronize calls reuse the
            // same instance. The link and hierarchy steps are rebuilt on every call.
            attachmentSynchronization = attachmentSynchronizationFactory.CreateAttachmentSynchronization(tfsAttachmentSource.AttachmentFileSizeLimit);
        }

        /// <summary>
        /// Both sides are saved even when some steps failed; the saved pair is whatever the last
        /// successful step returned. For example, if the hierarchy step throws, the pair from the
        /// remote-links step, or from the links step, is what gets saved.
        /// </summary>
        public async Task Synchronize(SynchronizationDirection synchronizationDirection, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var synchronizationsToRun = GetSynchronizationsToRun();
            var pair = new Tuple<IJiraIssue, IItem>(jiraIssue, workItem);
            foreach (var synchronization in synchronizationsToRun)
            {
                try
                {
                    // A step may return a different pair instance, so the result replaces the
                    // current pair before the next step runs.
                    pair = await synchronization.Synchronize(pair, synchronizationDirection, context, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // The exception is not rethrown, so one failing step never stops the later
                    // steps or the final saves.
                    Log.Error($"Error running synchronization in {synchronization}", exception);
                }
            }
            
            // The Jira issue is saved through this object's JiraSink. The work item is saved
            // through a sink taken from the context passed to this call, not from the
            // constructor's context.
            jiraSink.SaveJiraIssue(pair.Item1);
            await context.TfsConnector.GetItemsSink().SaveAsync(pair.Item2, cancellationToken).ConfigureAwait(false);
            
            // Comments run only after both sides are saved, and they work on the final pair from
            // the step chain.
            if (synchronizationProfile.CommentsSyncIsOn)
            {
                await SynchronizeComments(synchronizationDirection, cancellationToken, pair).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Links synchronization is always present and always first. Remote links are added when
        /// either direction is enabled in the profile. Hierarchy and attachments follow, each only
        /// when its own flag is on.
        /// </summary>
        private IList<ISynchronization> GetSynchronizationsToRun()
        {
            IList<ISynchronization> synchronizations = new List<ISynchronization>
            {
                CreateLinksSynchronization(),
            };
            
            if (synchronizationProfile.ShouldSynchronizeRemoteLinksToJira() || synchronizationProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                synchronizations.Add(new RemoteLinksSynchronization(synchronizationProfile, jiraSource, synchronizationContext.TfsConnector.GetItemsSink(), remoteLinkPairingService));
            }
            
            if (synchronizationProfile.HierarchySyncIsOn)
            {
                synchronizations.Add(CreateHierarchySynchronization());
            }

            if (synchronizationProfile.AttachmentsSyncIsOn) 
            { 
                synchronizations.Add(attachmentSynchronization); 
            }

            return synchronizations;
        }

        /// <summary>
        /// Any exception is logged and swallowed, so a comment failure never reaches Synchronize's
        /// caller. This uses the context given to the constructor.
        /// </summary>
        private async Task SynchronizeComments(SynchronizationDirection synchronizationDirection, CancellationToken cancellationToken, Tuple<IJiraIssue, IItem> pair)
        {
            try
            {
                var commentsSynchronization = new CommentsSynchronization(commentsSynchronizer);
                await commentsSynchronization.Synchronize(pair, synchronizationDirection, synchronizationContext, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Log.Error("Error during comments synchronization", exception);
            }
        }

        /// <summary>
        /// Wires the link pipeline. One KnownItemsLinksService is shared by the merger and both
        /// direction synchronizers, and one ItemsLinkEnricher is shared by the merger and
        /// LinksSynchronization. Both casters and both filters are handed to LinksSynchronization
        /// as well.
        /// </summary>
        private ISynchronization CreateLinksSynchronization()
        {
            var jiraSynchronizedWorkItemCaster = new JiraSynchronizedWorkItemCaster(synchronizationContext.SynchronizationProfile);
            var tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();
            var itemsLinkEnricher = new ItemsLinkEnricher(jiraSource, jiraSynchronizedWorkItemCaster, tfsSynchronizedIssueCaster);
            var knownItemsLinksService = new KnownItemsLinksService(new KnownItemsLinksFacade());
            var itemsLinksMerger = new ItemsLinksMergerer(knownItemsLinksService, synchronizationContext.SynchronizationProfile, itemsLinkEnricher);
            var jiraLinksCaster = new JiraLinksCaster(synchronizationContext.SynchronizationProfile);
            var tfsLinksCaster = new TfsLinksCaster(synchronizationContext.SynchronizationProfile);
            // The Jira side writes through the same JiraSink that Synchronize later uses to save
            // the issue.
            var jiraLinksSynchronizer = new JiraLinksSynchronizer(jiraSink, knownItemsLinksService, jiraLinksCaster, synchronizationContext.SynchronizationProfile);
            var tfsLinksSynchronizer = new TfsLinksSynchronizer(knownItemsLinksService, tfsLinksCaster, synchronizationContext.SynchronizationProfile);
            var jiraLinksFilter = new JiraLinksFilter(synchronizationContext.SynchronizationProfile);
            var tfsLinksFilter = new TfsLinksFilter();
            return new LinksSynchronization(jiraSource, itemsLinksMerger, jiraLinksSynchronizer, tfsLinksSynchronizer, jiraLinksFilter, tfsLinksFilter, tfsLinksCaster, jiraLinksCaster, itemsLinkEnricher);
        }

        /// <summary>
        /// A single KnownHierarchyLinksService instance is given to both direction synchronizers,
        /// so they share the same hierarchy-link state.
        /// </summary>
        private HierarchySynchronizer CreateHierarchySynchronization()
        {
            var jiraSynchronizedWorkItemCaster = new JiraSynchronizedWorkItemCaster(synchronizationProfile);
            var tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();
            var knownHierarchyLinksService = new KnownHierarchyLinksService();
            var jiraToTfsHierarchySynchronizer = new JiraToTfsHierarchySynchronizer(jiraSource, tfsSink, jiraSynchronizedWorkItemCaster, knownHierarchyLinksService);
            var tfsToJiraHierarchySynchronizer = new TfsToJiraHierarchySynchronizer(jiraSource, tfsSource, jiraSink, tfsSynchronizedIssueCaster, knownHierarchyLinksService);
            return new HierarchySynchronizer(jiraToTfsHierarchySynchronizer, tfsToJiraHierarchySynchronizer);
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(PairForSynchronization));

        private readonly SynchronizationProfile synchronizationProfile;
        /// <summary>
        /// Created in the constructor; used both for link and hierarchy writes and for the final
        /// save of the Jira issue.
        /// </summary>
        private readonly JiraSink jiraSink;
        private readonly IJiraSource jiraSource;
        private readonly IItemsSource tfsSource;
        private readonly IItemsSink tfsSink;
        private readonly SynchronizationContext synchronizationContext;
        private readonly IAttachmentSource tfsAttachmentSource;
        private readonly IItem workItem;
        private readonly IJiraIssue jiraIssue;
        private readonly ICommentSynchronizationService commentsSynchronizer;
        /// <summary>
        /// Built by the factory with the TFS attachment size limit; added to the step list only
        /// when AttachmentsSyncIsOn.
        /// </summary>
        private readonly ISynchronization attachmentSynchronization;
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;
        }
}
