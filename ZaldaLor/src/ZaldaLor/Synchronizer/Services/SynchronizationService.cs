/*
 * Drives Jira–TFS synchronization for a sync profile, keeping in-memory sets, keyed by profile
 * Guid, of issue keys and work item ids marked for forced synchronization and of work items
 * already changed, and turning them into fetched items on request. SynchronizeIssue and
 * SynchronizeWorkItem handle an item with no counterpart: they create the counterpart, record the
 * synchronization through ProfileService, then build a PairForSynchronization and run it in one
 * direction, saving and rethrowing any failure as a SynchronizationException.
 * GetSynchronizationDirection decides which way an existing pair flows from update dates,
 * revisions and the last stored synchronization and error. RemoveWorkitemsToSkip drops work items
 * whose type maps to "-skip-".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Common.Http;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Exceptions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;

namespace ZaldaLor.Synchronizer.Services
{
    public class SynchronizationService : ISynchronizationService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SynchronizationService));

        private readonly FieldMapperToJira fieldMapperToJira;
        private readonly ISynchronizationFactory synchronizationFactory;
        private readonly ICommentSynchronizationService commentsSynchronizer;
        private readonly IJiraSourceFactory jiraSourceFactory;
        private readonly ITfsLinksFilter tfsLinksFilter;
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;

        /// <summary>
        /// The constructor never assigns JiraService, TfsService or ProfileService, so they must be
        /// set before calling the methods that use them; it only fills SubtasksSynchronizer and
        /// InitialSyncLogService.
        /// </summary>
        public IJiraService JiraService { get; set; }
        public ITfsService TfsService { get; set; }
        public ISyncProfileService ProfileService { get; set; }
        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }
        public IInitialSyncLogService InitialSyncLogService { get; set; }

        /// <summary>
        /// These three dictionaries are keyed by sync profile Guid so the marks of one profile
        /// never affect another; the inner sets absorb duplicate marks.
        /// </summary>
        private readonly Dictionary<Guid, HashSet<string>> _issuesMarkedForForcedSynchronizationKeys =
            new Dictionary<Guid, HashSet<string>>();

        private readonly Dictionary<Guid, HashSet<string>> _workItemsMarkedForForcedSynchronizationIds =
            new Dictionary<Guid, HashSet<string>>();

        private readonly Dictionary<Guid, HashSet<string>> _alreadyChangedWorkItemIds = new Dictionary<Guid, HashSet<string>>();

        public SynchronizationService(FieldMapperToJira fieldMapperToJira,
            ISynchronizationFactory synchronizationFactory, ICommentSynchronizationService commentSynchronizationService,
            ISubtaskSynchronizationService subtaskSynchronizationService, IJiraSourceFactory jiraSourceFactory,
            ITfsLinksFilter tfsLinksFilter, IInitialSyncLogService initialSyncLogService, IAuthenticationFactory basicAuthenticationFactory,
            IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService)
        {
            // Each of the nine dependencies is required; a null argument throws
            // ArgumentNullException naming it before any field is assigned.
            if (fieldMapperToJira == null) throw new ArgumentNullException(nameof(fieldMapperToJira));
            if (synchronizationFactory == null) throw new ArgumentNullException(nameof(synchronizationFactory));
            if (commentSynchronizationService == null)
                throw new ArgumentNullException(nameof(commentSynchronizationService));
            if (jiraSourceFactory == null) throw new ArgumentNullException(nameof(jiraSourceFactory));
            if (tfsLinksFilter == null) throw new ArgumentNullException(nameof(tfsLinksFilter));
            if (subtaskSynchronizationService == null)
                throw new ArgumentNullException(nameof(subtaskSynchronizationService));
            if (initialSyncLogService == null) throw new ArgumentNullException(nameof(initialSyncLogService));
            if (basicAuthenticationFactory == null) throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            if (remoteLinkPairingService == null) throw new ArgumentNullException(nameof(remoteLinkPairingService));

            this.fieldMapperToJira = fieldMapperToJira;
            this.synchronizationFactory = synchronizationFactory;
            this.commentsSynchronizer = commentSynchronizationService;
            this.jiraSourceFactory = jiraSourceFactory;
            this.tfsLinksFilter = tfsLinksFilter;
            this.SubtasksSynchronizer = subtaskSynchronizationService;
            this.InitialSyncLogService = initialSyncLogService;
            this.basicAuthenticationFactory = basicAuthenticationFactory;
            this.remoteLinkPairingService = remoteLinkPairingService;
        }

        /// <summary>
        /// Clears forced marks for every profile at once but leaves _alreadyChangedWorkItemIds
        /// untouched; those are dropped per profile in GetWorkItemsMarkedForForcedSynchronization.
        /// </summary>
        public void ClearForcedSync()
        {
            _issuesMarkedForForcedSynchronizationKeys.Clear();
            _workItemsMarkedForForcedSynchronizationIds.Clear();
        }

        public bool IsIssueMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey)
        {
            return _issuesMarkedForForcedSynchronizationKeys.GetOrInsertNew(synchronizationProfileGuid).Contains(issueKey);
        }

        public bool IsWorkItemMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId)
        {
            return _workItemsMarkedForForcedSynchronizationIds.GetOrInsertNew(synchronizationProfileGuid).Contains(workItemId);
        }

        public void MarkIssueForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey)
        {
            _issuesMarkedForForcedSynchronizationKeys.GetOrInsertNew(synchronizationProfileGuid).Add(issueKey);
        }

        public void MarkWorkItemForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId)
        {
            _workItemsMarkedForForcedSynchronizationIds.GetOrInsertNew(synchronizationProfileGuid).Add(workItemId);
        }

        /// <summary>
        /// Ids marked here are merged into the next GetWorkItemsMarkedForForcedSynchronization call
        /// for the profile and then forgotten, unlike forced marks, which stay until
        /// ClearForcedSync.
        /// </summary>
        public void MarkWorkItemAsAlreadyChanged(Guid synchronizationProfileGuid, string workItemId)
        {
            _alreadyChangedWorkItemIds.GetOrInsertNew(synchronizationProfileGuid).Add(workItemId);
        }

        /// <summary>
        /// Fetches each marked key's issue from Jira and discards keys whose lookup returns null;
        /// ToList runs all lookups now rather than when the caller enumerates, and the marks
        /// themselves stay in place.
        /// </summary>
        public virtual IEnumerable<JToken> GetIssuesMarkedForForcedSynchronization(SynchronizationContext context)
        {
            return _issuesMarkedForForcedSynchronizationKeys
                .GetOrInsertNew(context.SyncProfile.Guid)
                .ToHashSet()
                .Select(issueKey => JiraService.GetIssue(issueKey, context.SyncProfile))
                .Where(issue => issue != null)
                .ToList();
        }

        /// <summary>
        /// Merges the profile's forced ids with its already-changed ids, so an id in both is
        /// fetched once; each id must parse as an int, otherwise int.Parse throws FormatException.
        /// </summary>
        public IEnumerable<IItem> GetWorkItemsMarkedForForcedSynchronization(SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            // A new set is built so the UnionWith below does not add already-changed ids into the
            // stored forced set.
            HashSet<string> targetWorkItemIds = new HashSet<string>(
                _workItemsMarkedForForcedSynchronizationIds.GetOrInsertNew(context.SyncProfile.Guid));
            targetWorkItemIds.UnionWith(_alreadyChangedWorkItemIds.GetOrInsertNew(context.SyncProfile.Guid));
            // Only this profile's already-changed ids are dropped; other profiles keep theirs.
            _alreadyChangedWorkItemIds.Remove(context.SyncProfile.Guid);

            var tfsSource = context.TfsConnector.GetItemsSource();

            // ToList fetches every work item before returning; ids whose fetch yields null are
            // left out of the result.
            return targetWorkItemIds
                .Select(workItemId => tfsSource.GetItem(int.Parse(workItemId), cancellationToken).SynchronouslyGetResult())
                .Where(workItem => workItem != null).ToList();
        }

        /// <summary>
        /// With an exception both the synchronization and the error are saved, without one only the
        /// synchronization; a failure while saving is logged at debug level and swallowed, so the
        /// callers' catch blocks still rethrow the wrapped synchronization exception rather than a
        /// save failure.
        /// </summary>
        private async Task SaveSynchronizationOrError(string issueKey, string workItemId, SynchronizationContext context,
            SynchronizationException exception, CancellationToken cancellationToken)
        {
            try
            {
                if (exception != null)
                {
                    await ProfileService.SaveSynchronizationOrError(context, issueKey, workItemId.ToNullableInt32(), exception,
                        SaveSynchronizationFlags.SaveSynchronization | SaveSynchronizationFlags.SaveError, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await ProfileService.SaveSynchronizationOrError(context, issueKey, workItemId.ToNullableInt32(), null,
                        SaveSynchronizationFlags.SaveSynchronization, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ssoeException)
            {
                Log.Debug("There was some problem during saving synchronization or error", ssoeException);
            }
        }

        /// <summary>
        /// Creates a TFS work item for a Jira issue that has no linked work item, then synchronizes
        /// the new pair Jira to TFS. Returns null for a skipped subtask; createdPairs collects
        /// (issue key, work item id) tuples for every pair created, including those added by
        /// TfsService.
        /// </summary>
        public IItem SynchronizeIssue(string issueKey, SynchronizationContext context, out List<Tuple<string, int>> createdPairs,
            CancellationToken cancellationToken)
        {
            Log.Debug("Processing not linked Jira issue: " + issueKey);
            ZaldaLor.Synchronizer.Common.Http.IAuthentication jiraAuthentication;

            try
            {
                // Assigned first so the early null returns below still leave the out parameter
                // set.
                createdPairs = new List<Tuple<string, int>>();

                var issue = JiraService.GetIssue(issueKey, context.SyncProfile);

                if (issue == null)
                    throw new Exception("Jira issue " + issueKey + " linked with no TFS work item not found");

                var isSubtask = issue["fields"]["issuetype"]["subtask"].Value<bool>();

                // Subtasks go through only when the profile's SubtaskSyncDirection flags include
                // JiraToTfs; with only TfsToJira set the bitwise AND is zero, and the issue is
                // skipped and written to the initial sync log.
                if (isSubtask && (context.SyncProfile.SubtaskSyncDirection & SyncDirection.JiraToTfs) == 0)
                {
                    var skipMessage = "Issue " + issueKey +
                                      " was skipped because this issue is a subtask and subtask synchronization from Jira to TFS is not enabled.";
                    Log.Info(skipMessage);
                    this.InitialSyncLogService.AddLog(context.SyncProfile, ZaldaLor.Synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, skipMessage);
                    return null;
                }

                if (isSubtask)
                {
                    // A subtask is also skipped when its parent's issue type maps to "-skip-".
                    var parent = SubtasksSynchronizer.GetParentIfMappedAsSubtask(issue, context.SyncProfile);
                    var parentMappedType = TfsService.GetIssueMappedType(context, parent, cancellationToken);
                    if (parentMappedType.Equals("-skip-"))
                    {
                        var skipMessage = String.Format("Issue {0} was skipped because this issue's parent {1} is of type {2} that is not mapped.",
                            issueKey, parent["key"], parent["fields"]["issuetype"]["name"]);
                        Log.Info(skipMessage);
                        this.InitialSyncLogService.AddLog(context.SyncProfile, ZaldaLor.Synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, skipMessage);
                        return null;
                    }
                }

                // TfsService may append pairs of its own to createdPairs through the ref argument;
                // the pair for this issue and the new work item is added after them.
                var workItem = TfsService.CreateTfsWorkItemFromIssue(issue, context, ref createdPairs, cancellationToken);
                createdPairs.Add(Tuple.Create(issueKey, workItem.Id));

                issue = JiraService.GetIssue(issueKey, context.SyncProfile);

                // Only the issue key is recorded here, since workItemId is passed as null.
                SaveSynchronizationOrError(issueKey, null, context, null, cancellationToken).SynchronouslyGetResult();

                #region PairForSynchronization
                var profile = context.SynchronizationProfile;
                jiraAuthentication = basicAuthenticationFactory.CreateAuthenticationForJira(profile);

                var source = jiraSourceFactory.CreateJiraSource();
                var issueModel = source.GetIssueModel(issueKey, context);
                // Reloads the work item from the TFS items source by id, so the pair is built from
                // the stored item rather than the object returned by CreateTfsWorkItemFromIssue.
                workItem = context.TfsConnector.GetItemsSource().GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();
                var pair = new PairForSynchronization(context, workItem, issueModel, commentsSynchronizer, source,
                    synchronizationFactory, jiraAuthentication, remoteLinkPairingService);

                pair.Synchronize(SynchronizationDirection.JiraToTfs, context, cancellationToken).SynchronouslyGetResult();
                #endregion

                return workItem;
            }
            catch (Exception e)
            {
                // Any failure, including lookups for the skip checks and the pair run, is wrapped
                // with the JiraToTfs direction, saved as an error against the issue key and
                // rethrown.
                var ex = new SynchronizationException(SynchronizationDirection.JiraToTfs, e);
                SaveSynchronizationOrError(issueKey, null, context, ex, cancellationToken).SynchronouslyGetResult();
                throw ex;
            }
        }

        /// <summary>
        /// Mirror of SynchronizeIssue for a TFS work item with no linked Jira issue: creates the
        /// issue, records the synchronization, then runs the pair TFS to Jira. The returned JToken
        /// is the issue as read right after creation, before the pair synchronization runs.
        /// </summary>
        public JToken SynchronizeWorkItem(string workItemId, SynchronizationContext context, out List<Tuple<string, int>> createdPairs,
            CancellationToken cancellationToken)
        {
            Log.Debug("Processing not linked TFS work item: " + workItemId);

            try
            {
                var tfsSource = context.TfsConnector.GetItemsSource();

                Log.Debug("Getting work item data for #" + workItemId);
                var workItem = tfsSource.GetItem(int.Parse(workItemId), cancellationToken).SynchronouslyGetResult();

                if (workItem == null)
                    throw new Exception("TFS work item " + workItemId + " linked with no Jira issue not found");

                // True exactly when the profile's SubtaskSyncDirection lacks TfsToJira;
                // CreateJiraIssueFromTfs receives it as its parent argument.
                var parent = (context.SyncProfile.SubtaskSyncDirection & SyncDirection.TfsToJira) == 0;

                Log.Debug("Creating Jira issue for work item #" + workItemId);
                var issueKey = JiraService.CreateJiraIssueFromTfs(workItem, parent, out createdPairs, context, cancellationToken);
                Log.Debug("Jira issue for work item #" + workItemId + " created (issue key: " + issueKey + ")");

                // CreateJiraIssueFromTfs may leave createdPairs null; it is replaced with an empty
                // list so the new pair can still be added.
                if (createdPairs == null)
                {
                    Log.Debug("createdPairs == null");
                    createdPairs = new List<Tuple<string, int>>();
                }

                createdPairs.Add(Tuple.Create(issueKey, workItem.Id));

                Log.Debug("Getting data for Jira issue " + issueKey);
                var issue = JiraService.GetIssue(issueKey, context.SyncProfile);

                Log.Debug("Saving synchronization...");
                SaveSynchronizationOrError(null, workItemId, context, null, cancellationToken).SynchronouslyGetResult();
                Log.Debug("Synchronization saved");

                #region PairForSynchronization
                var profile = context.SynchronizationProfile;

                Log.Debug("Creating authentication for Jira");
                var jiraAuthentication = basicAuthenticationFactory.CreateAuthenticationForJira(profile);

                Log.Debug("Creating Jira source");
                var source = jiraSourceFactory.CreateJiraSource();

                Log.Debug("Getting Jira issue " + issueKey + " model");
                var issueModel = source.GetIssueModel(issueKey, context);

                Log.Debug("Creating synchronization pair");
                var pair = new PairForSynchronization(context, workItem, issueModel, commentsSynchronizer, source,
                    synchronizationFactory, jiraAuthentication, remoteLinkPairingService);

                Log.Debug("Synchronizing the pair using the context");
                pair.Synchronize(SynchronizationDirection.TfsToJira, context, cancellationToken).SynchronouslyGetResult();
                #endregion

                return issue;
            }
            catch (Exception e)
            {
                // Failures are wrapped with the TfsToJira direction, saved as an error against the
                // work item id and rethrown.
                var ex = new SynchronizationException(SynchronizationDirection.TfsToJira, e);
                SaveSynchronizationOrError(null, workItemId, context, ex, cancellationToken).SynchronouslyGetResult();
                throw ex;
            }
        }

        /// <summary>
        /// Returns Unknown when neither side needs synchronizing or when the chosen direction is
        /// disabled for the profile. The last stored synchronization and error for this issue and
        /// work item are loaded through a database context that is disposed before the decision is
        /// made.
        /// </summary>
        public virtual SynchronizationDirection GetSynchronizationDirection(JToken issue, IItem workItem,
            SynchronizationContext context, bool force)
        {
            var direction = SynchronizationDirection.Unknown;

            var issueKey = issue["key"].Value<string>();
            var workItemId = workItem.Id.ToString(CultureInfo.InvariantCulture);
            // The Jira update time is converted to UTC before it is compared with the work item's
            // ChangedDate and the stored dates.
            var issueLastUpdateDate = issue["fields"]["updated"].Value<DateTime>().ToUniversalTime();

            Domain.Entity.Synchronization synchronization;
            SynchronizationError error;

            using (var context2 = DbContextProvider.GetContext())
            {
                synchronization = SynchronizationsQueries.LastSynchronization(context2.Synchronizations, context.SyncProfile, issueKey, workItemId);
                error = SynchronizationErrorsQueries.LastSynchronizationError(context2.SynchronizationErrors, context.SyncProfile, issueKey, workItemId);
            }

            Log.Debug("issueLastUpdateDate = " + issueLastUpdateDate.ToFullPrecisionString());
            Log.Debug("workItem.ChangedDate = " + workItem.ChangedDate.ToFullPrecisionString());
            Log.Debug("workItem.Revision = " + workItem.Revision);

            Log.DebugLastSynchronization(synchronization);
            Log.DebugLastSynchronizationError(error);

            // Retry path: with force set and neither side changed since the last error (same Jira
            // update date and same TFS revision), the failed direction is reused instead of being
            // worked out again from dates.
            if (force && error != null && issueLastUpdateDate.Equals(error.JiraIssueUpdateDate) &&
                workItem.Revision == error.TfsWorkItemRevision)
            {
                direction = error.SynchronizationDirection;
                Log.Debug("Force synchronization flag is set and both Jira issue " + issueKey + " and TFS work item #" + workItemId +
                          " were not updated since last synchronization error - forcing direction to " + direction);
            }
            else
            {
                // The side updated more recently wins, and equal times fall to the TFS branch.
                // Example: issue updated 10:05, work item changed 10:00 and stored Jira date 10:01
                // gives JiraToTfs; with a stored Jira date of 10:05 the result stays Unknown
                // unless force is set.
                if (issueLastUpdateDate.CompareTo(workItem.ChangedDate) > 0)
                {
                    if ((synchronization == null || issueLastUpdateDate.CompareTo(synchronization.JiraIssueUpdateDate.ToUniversalTime()) > 0) || force)
                    {
                        direction = SynchronizationDirection.JiraToTfs;
                    }
                    else
                    {
                        Log.Debug("No need to perform Jira -> TFS synchronization - Jira issue " + issueKey + " (update date now = " +
                                  issueLastUpdateDate.ToFullPrecisionString() +
                                  ") has not been updated since last sychronization (update date then = " + synchronization.JiraIssueUpdateDate.ToFullPrecisionString() + ")");
                    }
                }
                else if ((synchronization == null || workItem.Revision > synchronization.TfsWorkItemRevision) || force)
                {
                    // Reached when there is no earlier synchronization, a revision above the
                    // stored one (e.g. 7 against 6), or force; an equal revision without force
                    // leaves Unknown.
                    direction = SynchronizationDirection.TfsToJira;
                }
                else
                {
                    Log.Debug("No need to perform TFS -> Jira synchronization - TFS work item " + workItemId + " (rev no now = " + workItem.Revision +
                              ") has not been updated since last sychronization (rev no then = " + synchronization.TfsWorkItemRevision + ")");
                }
            }

            // A direction the profile's SyncDirection flags do not enable is turned back into
            // Unknown, so the pair is not synchronized.
            if (direction == SynchronizationDirection.JiraToTfs && (context.SyncProfile.SyncDirection & SyncDirection.JiraToTfs) == 0)
            {
                direction = SynchronizationDirection.Unknown;
                Log.Debug("Jira -> TFS direction was chosen for Jira issue " + issueKey + " and TFS work item #" + workItemId + ", but Jira -> TFS synchronization is not enabled for the profile");
            }
            else if (direction == SynchronizationDirection.TfsToJira && (context.SyncProfile.SyncDirection & SyncDirection.TfsToJira) == 0)
            {
                direction = SynchronizationDirection.Unknown;
                Log.Debug("TFS -> Jira direction was chosen for Jira issue " + issueKey + " and TFS work item #" + workItemId + ", but TFS -> Jira synchronization is not enabled for the profile");
            }

            return direction;
        }

        /// <summary>
        /// Returns the kept work items in input order, dropping any whose Jira issue type, resolved
        /// together with its subtask parent if one is found, contains "-skip-". Field metadata is
        /// fetched once for the whole batch.
        /// </summary>
        public IEnumerable<IItem> RemoveWorkitemsToSkip(IEnumerable<IItem> workitems, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var targetWorkItems = new List<IItem>();
            var skipMapCount = 0;
            var remoteFields = JiraService.GetCachedFieldsMetadata(context.SyncProfile);
            foreach(var workItem in workitems)
            {
                try
                {
                    var parent = SubtasksSynchronizer.GetParentIfMappedAsSubtask(workItem, context, cancellationToken).SynchronouslyGetResult();
                    bool isMappedAsSubitem = parent != null;
                    // isMappedAsSubitem is true only when a parent was found, and it selects how
                    // GetJiraIssueType resolves the type.
                    var localType = fieldMapperToJira.GetJiraIssueType(isMappedAsSubitem, context, remoteFields, workItem, true);

                    if (localType != null && localType.ToString().Contains("-skip-"))
                    {
                        var parentIdDescription = isMappedAsSubitem ? string.Format("(parent: #{0} [{1}])", parent.Id,
                            parent.TypeName) : string.Empty;
                        var skipMessage = String.Format("Work item #{0} {1} was skipped because work item type {2} is not mapped.", workItem.Id,
                            parentIdDescription, workItem.TypeName);
                        Log.Info(skipMessage);
                        this.InitialSyncLogService.AddLog(context.SyncProfile, ZaldaLor.Synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, skipMessage);
                        skipMapCount++;
                        continue;
                    }
                }
                catch (MappingException) { }
                targetWorkItems.Add(workItem);
            }
            // skipMapCount only feeds this summary debug line.
            if (skipMapCount > 0)
            {
                Log.Debug("Found "+skipMapCount+" work item(s) mapped for -skip-");
            }
            return targetWorkItems;
        }
    }
}
