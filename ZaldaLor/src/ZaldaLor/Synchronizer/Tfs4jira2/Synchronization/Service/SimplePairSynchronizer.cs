/*
 * Drives synchronization of one Jira issue / TFS work item pair. SynchronizePairAsync updates an
 * already linked pair in one direction, SynchronizeWorkItem creates a Jira issue for an unlinked
 * work item, and SynchronizeIssue creates a TFS work item for an unlinked issue. Each then
 * re-reads both sides and calls PerformPairSynchronization, which builds a PairForSynchronization
 * from the injected comment, remote-link and authentication services and runs it in the same
 * direction. Exceptions from PerformPairSynchronization, and any raised inside
 * SynchronizePairAsync, are wrapped in SynchronizationException together with the direction.
 */
namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service
{
    using Client;
    using Domain.Entity;
    using ZaldaLor.Synchronizer.Exceptions;
    using ZaldaLor.Synchronizer.Extensions;
    using ZaldaLor.Synchronizer.Domain;
    using log4net;
    using LinksFilter;
    using Mapping;
    using Model;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using RemoteLinks;
    using ZaldaLor.Synchronizer.Services;
    using ZaldaLor.Synchronizer.Services.ElementPairing;
    using ZaldaLor.Synchronizer.Services.Selectors.RawData;
    using SingleSynchronization;
    using Sources.Jira;
    using ZaldaLor.Synchronizer.Connectors.Generic.Models;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
    using System.Threading.Tasks;
    using Tfs4jira2.Extensions;


    public class SimplePairSynchronizer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SimplePairSynchronizer));

        private readonly IJiraService jiraService;
        private readonly ITfsService tfsService;
        private readonly ICommentSynchronizationService commentsSynchronizer;
        private readonly ISynchronizationFactory synchronizationFactory;
        private readonly IJiraSourceFactory jiraSourceFactory;
        private readonly ITfsLinksFilter tfsLinksFilter;
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;

        public SimplePairSynchronizer(
            IJiraService jiraService,
            ITfsService tfsService,
            ICommentSynchronizationService commentsSynchronizer,
            ISynchronizationFactory synchronizationFactory,
            IJiraSourceFactory jiraSourceFactory,
            ITfsLinksFilter tfsLinksFilter,
            IAuthenticationFactory basicAuthenticationFactory,
            IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService
            )
        {
            // Every dependency is required; a null argument stops construction with
            // ArgumentNullException naming that parameter.
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));

            this.tfsService = tfsService ?? throw new ArgumentNullException(nameof(tfsService));
            this.commentsSynchronizer = commentsSynchronizer ?? throw new ArgumentNullException(nameof(commentsSynchronizer));
            this.synchronizationFactory = synchronizationFactory ?? throw new ArgumentNullException(nameof(synchronizationFactory));
            this.jiraSourceFactory = jiraSourceFactory ?? throw new ArgumentNullException(nameof(jiraSourceFactory));
            this.tfsLinksFilter = tfsLinksFilter ?? throw new ArgumentNullException(nameof(tfsLinksFilter));
            this.basicAuthenticationFactory = basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.remoteLinkPairingService = remoteLinkPairingService ?? throw new ArgumentNullException(nameof(remoteLinkPairingService));
        }

        public virtual async Task<IssueWorkItemPair> SynchronizePairAsync(IssueWorkItemPair pair, SynchronizationDirection direction,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            var workItem = pair.TfsWorkItem;
            var issue = pair.Issue;
            var issueKey = pair.IssueKey;
            var id = pair.WorkItemId;

            Log.Debug($"Processing Jira issue / TFS work item pair: {issueKey}, #{id} (force={pair.IsMarkedForForcedSynchronization}, direction={direction.ToString()})");

            var createdSubPairs = new List<Tuple<string, int>>();

            // The None check throws inside the try, so the caller receives it wrapped a second
            // time by the catch below, as a SynchronizationException carrying the direction and
            // the original as its inner exception.
            try
            {
                if (direction == SynchronizationDirection.None)
                {
                    throw new SynchronizationException($"Unknown sync direction! for workitem{workItem.Id} and issue {issue["key"].Value<string>()}", direction);
                }
                else if (direction == SynchronizationDirection.JiraToTfs)
                {
                    Log.Debug($"Synchronizing Jira -> TFS");

                    await tfsService.UpdateWorkItemAsync(issue, context, createdSubPairs, cancellationToken).ConfigureAwait(false);
                }
                else if (direction == SynchronizationDirection.TfsToJira)
                {
                    Log.Debug($"Synchronizing TFS -> Jira");

                    jiraService.UpdateIssue(workItem, context);
                }

                // refetch data 
                workItem = context.TfsConnector.GetItemsSource().GetItem(int.Parse(id), cancellationToken).SynchronouslyGetResult(); 

                issue = jiraService.GetIssue(issueKey, context.SyncProfile);

                // Both sides were re-read after the update, and the string work item id was parsed
                // with int.Parse, so a non-numeric id fails there and is wrapped by the catch. The
                // returned pair holds this data, read before PerformPairSynchronization runs, so
                // changes made by that step are not reflected in it.
                var result = new IssueWorkItemPair(workItem, issue, pair.IsMarkedForForcedSynchronization);

                Log.Debug($"Jira issue / TFS work item pair: {issueKey}, #{id} is synchronized.");

                // Runs with the same direction as the update; a None direction never gets here
                // because it threw above.
                PerformPairSynchronization(workItem, issueKey, direction, context, cancellationToken);

                return result;
            }
            catch (Exception e)
            {
                throw new SynchronizationException(direction, e);
            }
        }

        /// <summary>
        /// Creates the Jira issue from the work item, reads the new issue, re-reads the work item
        /// and then runs pair synchronization in the TfsToJira direction. The returned pair uses
        /// another fetch made after that step. Exceptions from creation and the fetches propagate
        /// unwrapped.
        /// </summary>
        public virtual IssueWorkItemPair SynchronizeWorkItem(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug("Processing not linked TFS work item: " + workItem.Id);

            List<Tuple<string, int>> createdSubPairs;
            // The boolean argument is true when the profile's SubtaskSyncDirection has no
            // TfsToJira bit set.
            var issueKey = jiraService.CreateJiraIssueFromTfs(workItem, (context.SyncProfile.SubtaskSyncDirection & SubtaskSyncDirection.TfsToJira) == 0, out createdSubPairs, context, cancellationToken);
            var issue = jiraService.GetIssue(issueKey, context.SyncProfile);

            var itemsSource = context.TfsConnector.GetItemsSource();

            workItem = itemsSource.GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();

            PerformPairSynchronization(workItem, issueKey, SynchronizationDirection.TfsToJira, context, cancellationToken);

            return new IssueWorkItemPair(itemsSource.GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult(), issue, false);
        }

        /// <summary>
        /// Does for an unlinked Jira issue what SynchronizeWorkItem does for a work item, running
        /// in the JiraToTfs direction; the issue is read again after the work item is created, so
        /// the returned pair holds it as it is after creation.
        /// </summary>
        public virtual IssueWorkItemPair SynchronizeIssue(string issueKey, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug("Processing not linked Jira issue: " + issueKey);

            var createdSubPairs = new List<Tuple<string, int>>();
            var issue = jiraService.GetIssue(issueKey, context.SyncProfile);

            // A missing issue stops here with InvalidOperationException, before anything is
            // created in TFS.
            if (issue == null)
            {
                throw new InvalidOperationException("Jira issue " + issueKey + " linked with no TFS work item not found");
            }

            // createdSubPairs is passed by ref, so tfsService may replace the list instance.
            var workItem = tfsService.CreateTfsWorkItemFromIssue(issue, context, ref createdSubPairs, cancellationToken);
            issue = jiraService.GetIssue(issueKey, context.SyncProfile);

            workItem = context.TfsConnector.GetItemsSource().GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();

            PerformPairSynchronization(workItem, issueKey, SynchronizationDirection.JiraToTfs, context, cancellationToken);

            return new IssueWorkItemPair(workItem, issue, false);
        }

        /// <summary>
        /// Builds a fresh Jira authentication and Jira source on every call, loads the issue model
        /// for the key, and runs PairForSynchronization by blocking on its task. Any exception is
        /// wrapped in SynchronizationException with the direction.
        /// </summary>
        private void PerformPairSynchronization(IItem workItem, string issueKey, SynchronizationDirection direction,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                SynchronizationProfile syncProfile = context.SynchronizationProfile;
                var authentication = basicAuthenticationFactory.CreateAuthenticationForJira(syncProfile);
                var jiraSource = jiraSourceFactory.CreateJiraSource();

                var jiraIssue = jiraSource.GetIssueModel(issueKey, context);

                var synchronization = new PairForSynchronization(context, workItem, jiraIssue, commentsSynchronizer, jiraSource,
                    synchronizationFactory, authentication, remoteLinkPairingService
                );

                synchronization.Synchronize(direction, context, cancellationToken).SynchronouslyGetResult();
            }
            catch (Exception e)
            {
                throw new SynchronizationException(direction, e);
            }
        }
    }
}
