/*
 * Synchronizes one Jira issue / TFS work item pair given by key and id. It loads both sides,
 * chooses a direction, copies the newer side onto the other and records the outcome in the
 * profile, then runs a further per-pair synchronization on reloaded models. Unless a direction is
 * forced, it comes from comparing Jira's update time and TFS's changed date and revision against
 * the last stored synchronization and error. The profile's enabled directions and item filters
 * then narrow it. Any failure is wrapped in a SynchronizationException that carries the direction
 * reached so far, saved as an error, and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Client;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Db;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;
using ZaldaLor.Synchronizer.Services;
using ZaldaLor.Synchronizer.Services.ElementPairing;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Initial
{
    public class InitialSynchronizationPairSynchronizer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InitialSynchronizationPairSynchronizer));
        private readonly IJiraService jiraService;
        private readonly ITfsService tfsService;
        private readonly ISyncProfileService profileService;
        private readonly IFilterService filterService;
        private readonly ZaldaLor.Synchronizer.Services.ICommentSynchronizationService commentsSynchronizer;
        private readonly IJiraSourceFactory jiraSourceFactory;
        private readonly ISynchronizationFactory synchronizationFactory;
        private readonly ITfsLinksFilter tfsLinksFilter;
        private readonly IAuthenticationFactory basicAuthenticationFactory;
        private readonly IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService;

        public InitialSynchronizationPairSynchronizer(IJiraService jiraService,
            ITfsService tfsService,
            ISyncProfileService profileService,
            IFilterService filterService,
            ICommentSynchronizationService commentsSynchronizer,
            ISynchronizationFactory synchronizationFactory,
            IJiraSourceFactory jiraSourceFactory,
            ITfsLinksFilter tfsLinksFilter,
            IAuthenticationFactory basicAuthenticationFactory,
            IPairingService<RemoteLinkPair, string, string> remoteLinkPairingService)
        {
            this.jiraService = jiraService ?? throw new ArgumentNullException(nameof(jiraService));
            this.tfsService = tfsService ?? throw new ArgumentNullException(nameof(tfsService));
            this.profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            this.filterService = filterService ?? throw new ArgumentNullException(nameof(filterService));
            this.commentsSynchronizer = commentsSynchronizer ?? throw new ArgumentNullException(nameof(commentsSynchronizer));
            this.jiraSourceFactory = jiraSourceFactory ?? throw new ArgumentNullException(nameof(jiraSourceFactory));
            this.synchronizationFactory = synchronizationFactory ?? throw new ArgumentNullException(nameof(synchronizationFactory));
            this.tfsLinksFilter = tfsLinksFilter ?? throw new ArgumentNullException(nameof(tfsLinksFilter));
            this.basicAuthenticationFactory = basicAuthenticationFactory ?? throw new ArgumentNullException(nameof(basicAuthenticationFactory));
            this.remoteLinkPairingService = remoteLinkPairingService ?? throw new ArgumentNullException(nameof(remoteLinkPairingService));
        }

        /// <summary>
        /// Returns createdPairs, which tfsService.UpdateWorkItemAsync may fill during a Jira -&gt;
        /// TFS update; the other paths in this method add nothing to it. workItemId must parse as
        /// an int, or the TFS lookup fails and is reported as not found.
        /// </summary>
        public virtual async Task<IEnumerable<Tuple<string, int>>> SynchronizePairAsync(string issueKey, string
            workItemId, bool force, SynchronizationContext context, CancellationToken cancellationToken, SynchronizationDirection forceDirection = SynchronizationDirection.Unknown)
        {
            Log.Debug($"Processing Jira issue / TFS work item pair: {issueKey}, #{workItemId} (force={force}, forceDirection={forceDirection.ToString()})");
            List<Tuple<string, int>> createdPairs = new List<Tuple<string, int>>();

            // Declared outside the try so the catch block can attach the direction chosen so far
            // to the exception; it is still Unknown if the failure happens before a direction is
            // picked.
            SynchronizationDirection direction = SynchronizationDirection.Unknown;

            try
            {
                JToken issue;
                try
                {
                    issue = jiraService.GetIssue(issueKey, context.SyncProfile);

                    // A null result is turned into an exception so it goes through the same catch
                    // as a real lookup failure and gets the same "not found" message.
                    if (issue == null)
                    {
                        throw new NoNullAllowedException();
                    }
                }
                catch (Exception innerException)
                {
                    // This InvalidOperationException is caught again by the outer catch and
                    // wrapped in a SynchronizationException there.
                    throw new InvalidOperationException("Jira issue '" + issueKey + "' linked with TFS work item " + workItemId + " not found", innerException);
                }

                IItem workItem;
                try
                {
                    // int.Parse throws on a non-numeric id; that error is also caught below and
                    // reported as the work item not being found.
                    workItem = await context.TfsConnector.GetItemsSource().GetItem(int.Parse(workItemId), cancellationToken).ConfigureAwait(false);

                    if (workItem == null)
                    {
                        throw new NoNullAllowedException();
                    }
                }
                catch (Exception innerException)
                {
                    throw new InvalidOperationException("TFS work item '" + workItemId + "' linked with Jira issue " + issueKey + " not found",
                        innerException);
                }

                // A forced direction skips the timestamp comparison and the profile's
                // enabled-direction check in GetSynchronizationDirection, but the filters applied
                // below can still change it.
                direction = forceDirection == SynchronizationDirection.Unknown ? GetSynchronizationDirection(issue, workItem, context.SyncProfile, force)
                    : forceDirection;

                // A project mismatch still saves a synchronization record with no error and
                // returns the empty list, so the pair is not recorded as failed.
                if (!ProjectsMatchSynchronizationSettings(workItem, issue, context.SyncProfile))
                {
                    Log.WarnFormat($"Skipping synchronization of TFS work item #{workItem.Id} and Jira issue {issue["key"].Value<string>()} " +
                        "because one of them is not in project defined in Synchronization Profile.");
                    await SaveSynchronizationOrError(issueKey, workItemId, null, context, cancellationToken).ConfigureAwait(false);
                    return createdPairs;
                }

                // The filters can flip the direction to the other side or to Unknown, for example
                // JiraToTfs becomes TfsToJira when the issue fails the profile filter.
                direction = GetSynchronizationDirectionBasingOnFilters(direction, issue, workItem, context.SyncProfile);

                // When direction is Unknown, neither update runs, yet the code below still saves a
                // synchronization and runs the pair-level step with Unknown.
                if (direction == SynchronizationDirection.JiraToTfs)
                {
                    Log.Debug("Synchronizing Jira -> TFS");
                    await tfsService.UpdateWorkItemAsync(issue, context, createdPairs, cancellationToken).ConfigureAwait(false);
                    // A successful update clears any stored error for this pair, so a later forced
                    // run no longer finds it in GetSynchronizationDirection.
                    profileService.RemoveSynchronizationError(context.SyncProfile, issueKey, workItemId);
                }
                else if (direction == SynchronizationDirection.TfsToJira)
                {
                    Log.Debug("Synchronizing TFS -> Jira");
                    jiraService.UpdateIssue(workItem, context);
                    profileService.RemoveSynchronizationError(context.SyncProfile, issueKey, workItemId);
                }
                //else dont synchronize

                var itemsSource = context.TfsConnector.GetItemsSource();
                // The work item reload is started here but awaited only further down, so it runs
                // while the Jira issue is fetched and the synchronization record is saved.
                var workItemTask = itemsSource.GetItem(int.Parse(workItemId), cancellationToken);

                issue = jiraService.GetIssue(issueKey, context.SyncProfile); // reload issue after update in TFS
                // The successful synchronization is saved before the pair-level step below; if
                // that step throws, the catch block also saves an error for the same pair.
                await SaveSynchronizationOrError(issueKey, workItemId, null, context, cancellationToken).ConfigureAwait(false);
                Log.Debug($"Jira issue / TFS work item pair: {issueKey}, #{workItemId} is synchronized.");

                var syncProfile = context.SynchronizationProfile;
                // The Jira credentials come from context.SynchronizationProfile, while the lookups
                // above use context.SyncProfile.
                var jiraAuthentication = AuthenticationFactoryExtension.CreateAuthenticationForJira(basicAuthenticationFactory, syncProfile);
                workItem = await workItemTask.ConfigureAwait(false);

                var jiraSource = jiraSourceFactory.CreateJiraSource();
                var jiraIssue = jiraSource.GetIssueModel(issueKey, context);

                // The pair is built from the work item just reloaded and an issue model read
                // through a newly created Jira source, so it sees the state after the update
                // above.
                var pairToSynchronize = new PairForSynchronization(context, workItem, jiraIssue, commentsSynchronizer, jiraSource, synchronizationFactory, jiraAuthentication, remoteLinkPairingService);

                // The same direction is used here, including Unknown when nothing was updated
                // above.
                await pairToSynchronize.Synchronize(direction, context, cancellationToken).ConfigureAwait(false);

                return createdPairs;
            }
            catch (Exception exception)
            {
                // Every exception from the try block, including the "not found"
                // InvalidOperationExceptions, is wrapped here together with the direction chosen
                // so far.
                var synchronizationException = new SynchronizationException(direction, exception);

                // SaveSynchronizationOrError catches its own failures, so the wrapped exception is
                // always rethrown even if saving the error fails.
                await SaveSynchronizationOrError(issueKey, workItemId, synchronizationException, context, cancellationToken).ConfigureAwait(false);

                throw synchronizationException;
            }
        }

        /// <summary>
        /// If the item on the winning side fails the profile filter, the direction flips to the
        /// other side when the profile syncs that way (else Unknown), without checking whether that
        /// side passes its own filter.
        /// </summary>
        private SynchronizationDirection GetSynchronizationDirectionBasingOnFilters(SynchronizationDirection direction, JToken issue, IItem workItem,
            SyncProfile syncProfile)
        {
            switch (direction)
            {
                case SynchronizationDirection.JiraToTfs:
                    // Field metadata is read with a null second argument and used only to run the
                    // filter on this one issue.
                    var jiraFieldMetasCachedByProfile = jiraService.GetCachedFieldsMetadata(syncProfile, null);
                    // FilterIssues returns the issues that pass; an empty result means this issue
                    // is excluded by the profile.
                    if (!filterService.FilterIssues(syncProfile, jiraFieldMetasCachedByProfile, new List<JToken> { issue })
                        .Any())
                    {
                        //if issue is not valid - try to synchronize Tfs -> Jira
                        return (syncProfile.SyncDirection & SyncDirection.TfsToJira) == 0 ? SynchronizationDirection.Unknown : SynchronizationDirection.TfsToJira;
                    }
                    return SynchronizationDirection.JiraToTfs;
                case SynchronizationDirection.TfsToJira:
                    if (!filterService.FilterWorkItems(syncProfile, new List<IItem> { workItem }).Any())
                    {
                        //if work item is not valid - try to synchronize Jira -> Tfs
                        return (syncProfile.SyncDirection & SyncDirection.JiraToTfs) == 0 ? SynchronizationDirection.Unknown : SynchronizationDirection.JiraToTfs;
                    }
                    return SynchronizationDirection.TfsToJira;
                // Unknown, and any other value, passes through unchanged because no filter check
                // applies to it.
                default:
                    return direction;
            }
        }

        /// <summary>
        /// With an exception, both the synchronization and the error are saved; without one, only
        /// the synchronization is saved. A failure while saving is logged at debug level and
        /// swallowed, so this method never throws to its callers.
        /// </summary>
        private async Task SaveSynchronizationOrError(string issueKey, string workItemId, SynchronizationException exception, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                if (exception != null)
                {
                    await profileService.SaveSynchronizationOrError(context, issueKey, workItemId.ToNullableInt32(), exception, SaveSynchronizationFlags.SaveSynchronization | SaveSynchronizationFlags.SaveError, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await profileService.SaveSynchronizationOrError(context, issueKey, workItemId.ToNullableInt32(), null, SaveSynchronizationFlags.SaveSynchronization, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                Log.Debug("There was some problem during saving synchronization or error", e);
            }
        }

        /// <summary>
        /// The TFS project id is matched against the profile with a case-sensitive string.Equals,
        /// and the Jira project key with a case-sensitive !=. The TFS check runs first, so the
        /// issue JSON is read only when the work item's project matches.
        /// </summary>
        private bool ProjectsMatchSynchronizationSettings(IItem workItem, JToken issue, SyncProfile syncProfile)
        {
            if (!string.Equals(workItem.Project.Id, syncProfile.TfsProject))
            {
                //skip item if it is not in project defined in profile
                Log.Debug("TFS work item " + workItem.Id + " is not in project defined in Synchronization Profile.");
                return false;
            }
            var jiraProject = issue["fields"]["project"]["key"].Value<string>();
            if (jiraProject != syncProfile.JiraProject)
            {
                //skip item if it is not in project defined in profile
                Log.Debug("Jira issue " + issue["key"].Value<string>() + " is not in project defined in Synchronization Profile.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Compares the last change on each side with the last stored synchronization and error for
        /// this profile and pair. Returns Unknown when neither side needs copying or when the
        /// chosen direction is not enabled in the profile.
        /// </summary>
        private SynchronizationDirection GetSynchronizationDirection(JToken issue, IItem workItem, SyncProfile syncProfile, bool force)
        {
            var direction = SynchronizationDirection.Unknown;

            var jiraKey = issue["key"].Value<string>();
            var tfsId = workItem.Id.ToString(CultureInfo.InvariantCulture);

            // The Jira update time is converted to UTC before it is compared with
            // workItem.ChangedDate and with the stored update dates.
            var issueLastUpdateDate = issue["fields"]["updated"].Value<DateTime>().ToUniversalTime();

            ZaldaLor.Synchronizer.Domain.Entity.Synchronization lastSynchronization;
            SynchronizationError lastSynchronizationError;
            // A short-lived database context is used only to read the latest synchronization and
            // latest error for this profile, issue key and work item id.
            using (var dbContext = DbContextProvider.GetContext())
            {
                lastSynchronization = SynchronizationsQueries.LastSynchronization(dbContext.Synchronizations, syncProfile, jiraKey, tfsId);
                lastSynchronizationError = SynchronizationErrorsQueries.LastSynchronizationError(dbContext.SynchronizationErrors, syncProfile, jiraKey, tfsId);
            }
            Log.Debug("issueLastUpdateDate = " + issueLastUpdateDate.ToFullPrecisionString());
            Log.Debug("workItem.ChangedDate = " + workItem.ChangedDate.ToFullPrecisionString());
            Log.Debug("workItem.Revision = " + workItem.Revision);
            Log.DebugLastSynchronization(lastSynchronization);
            Log.DebugLastSynchronizationError(lastSynchronizationError);
            
            // Force reuses the direction of the last error only when neither side changed since
            // then, matched by an exact update time and revision. Example: error stored with
            // revision 5, and the work item is still at revision 5 with the same Jira time, so the
            // error's direction is repeated.
            if (force && lastSynchronizationError != null && issueLastUpdateDate.Equals(lastSynchronizationError.JiraIssueUpdateDate) && workItem.Revision == lastSynchronizationError.TfsWorkItemRevision)
            {
                direction = lastSynchronizationError.SynchronizationDirection;
                Log.Debug($"Force synchronization flag is set and both Jira issue {jiraKey} and TFS work item #{tfsId} were not updated since last synchronization error - forcing direction to {direction}");
            }
            else if (issueLastUpdateDate.CompareTo(workItem.ChangedDate) > 0)
            {
                // Jira issue was changed more recently than TFS work item
                if ((lastSynchronization == null || issueLastUpdateDate.CompareTo(lastSynchronization.JiraIssueUpdateDate) > 0) | force)
                {
                    // Either has never been synchronized, or Jira issue has been updated since last synchronization
                    direction = SynchronizationDirection.JiraToTfs;
                }
                else
                {
                    // Already synchronized and not changed after
                    Log.Debug("No need to perform Jira -> TFS synchronization - Jira issue " + jiraKey + " (update date now = " + issueLastUpdateDate.ToFullPrecisionString() + ") has not been updated since last sychronization (update date then = " + lastSynchronization.JiraIssueUpdateDate.ToFullPrecisionString() + ")");
                }
            }
            else
            {
                // TFS was changed more recently than Jira issue (this also covered cases when dates are exactly the same)
                if ((lastSynchronization == null || workItem.Revision > lastSynchronization.TfsWorkItemRevision) | force)
                {
                    // either has never been synchronized, or TFS issue has been updated since last synchronization
                    direction = SynchronizationDirection.TfsToJira;
                }
                else
                {
                    // Already synchronized and not changed after
                    Log.Debug("No need to perform TFS -> Jira synchronization - TFS work item " + tfsId + " (rev no now = " + workItem.Revision + ") has not been updated since last sychronization (rev no then = " + lastSynchronization.TfsWorkItemRevision + ")");
                }
            }

            // These checks run after every branch above, including the forced reuse of an error's
            // direction, so a direction the profile does not enable always becomes Unknown.
            if ((direction == SynchronizationDirection.JiraToTfs) && ((syncProfile.SyncDirection & SyncDirection.JiraToTfs) == 0))
            {
                direction = SynchronizationDirection.Unknown;
                Log.Debug("Jira -> TFS direction was chosen for Jira issue " + jiraKey + " and TFS work item #" + tfsId + ", but Jira -> TFS synchronization is not enabled for the profile");
            }

            if ((direction == SynchronizationDirection.TfsToJira) && ((syncProfile.SyncDirection & SyncDirection.TfsToJira) == 0))
            {
                direction = SynchronizationDirection.Unknown;
                Log.Debug("TFS -> Jira direction was chosen for Jira issue " + jiraKey + " and TFS work item #" + tfsId + ", but TFS -> Jira synchronization is not enabled for the profile");
            }

            return direction;
        }
    }
}
