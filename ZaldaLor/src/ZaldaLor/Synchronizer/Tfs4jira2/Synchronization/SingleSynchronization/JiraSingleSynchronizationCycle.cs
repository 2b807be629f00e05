/*
 * Runs one Jira-to-TFS pass. It fetches issues changed since the profile's last successful scan,
 * turns each into an issue and work item pair, and adds the pairs marked for forced
 * synchronization. It then narrows the set through a chain of keep predicates and synchronizes
 * each remaining pair to TFS. The constructor builds every predicate object once from the shared
 * context, so stateful ones such as the duplicate tracker span the whole pass. Each outcome is
 * written to the synchronization log, either as a success entry holding both items or as an error
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanguageExt;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class JiraSingleSynchronizationCycle
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JiraSingleSynchronizationCycle));
    private readonly ZaldaLor.Synchronizer.Services.IJiraService jiraService;
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.SkipIssues skipIssues;
    private readonly DuplicateIssues duplicateIssues;
    private readonly IssueFilter issueFilter;
    private readonly IssueCustomField issueCustomField;
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemRelation issueWorkItemRelation;
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueDirectionOfSynchronization issueDirectionOfSynchronization;
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationLog synchronizationLog;
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer simplePairSynchronizer;
    private readonly DisabledSubtasks disabledSubtasks;
    private readonly EnabledSubtasks enabledSubtasks;
    private readonly ReferencedWorkItem referencedWorkItem;
    private readonly ForcedSynchronization forcedSynchronization;
    private readonly ZaldaLor.Synchronizer.Analytics.IAnalytics analytics;

    /// <summary>
    /// Field metadata for the issue filter is fetched once here, so the whole pass uses that single
    /// snapshot. The same SynchronizationLog instance serves both the cycle and the
    /// referenced-work-item check.
    /// </summary>
    public JiraSingleSynchronizationCycle(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, ZaldaLor.Synchronizer.Services.SynchronizationService synchronizationService, ZaldaLor.Synchronizer.Services.ITfsService tfsService, ZaldaLor.Synchronizer.Services.IJiraService jiraService, ZaldaLor.Synchronizer.Services.IFilterService filterService, ZaldaLor.Synchronizer.Services.ISyncProfileService profileService, ZaldaLor.Synchronizer.Services.ICommentSynchronizationService commentsSynchronizer, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.ISynchronizationFactory synchronizationFactory, ZaldaLor.Synchronizer.Services.ISubtaskSynchronizationService subtasksSynchronizer, ZaldaLor.Synchronizer.Mapping.FieldMapperToTfs fieldMapperToTfs, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.IJiraSourceFactory jiraSourceFactory, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter.ITfsLinksFilter tfsLinksFilter, ZaldaLor.Synchronizer.Analytics.IAnalytics analytics, ZaldaLor.Synchronizer.Client.IAuthenticationFactory basicAuthenticationFactory, ZaldaLor.Synchronizer.Services.ElementPairing.IPairingService<ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks.RemoteLinkPair, string, string> remoteLinkPairingService)
    {
        this.jiraService = jiraService;
        if (jiraSourceFactory == null)
        {
            throw new System.ArgumentNullException("jiraSourceFactory");
        }
        this.analytics = analytics ?? throw new ArgumentNullException("analytics");
        if (fieldMapperToTfs == null)
        {
            throw new System.ArgumentNullException("fieldMapperToTfs");
        }
        skipIssues = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.SkipIssues(jiraService, fieldMapperToTfs);
        duplicateIssues = new DuplicateIssues();
        issueFilter = new IssueFilter(filterService, jiraService.GetCachedFieldsMetadata(context.SyncProfile, null), context.SyncProfile);
        issueCustomField = new IssueCustomField(context.SyncProfile);
        issueWorkItemRelation = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemRelation(context.SyncProfile);
        issueDirectionOfSynchronization = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueDirectionOfSynchronization(synchronizationService);
        synchronizationLog = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationLog(context.SyncProfile, profileService);
        if (basicAuthenticationFactory == null)
        {
            throw new System.ArgumentNullException("basicAuthenticationFactory");
        }
        simplePairSynchronizer = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer(jiraService, tfsService, commentsSynchronizer, synchronizationFactory, jiraSourceFactory, tfsLinksFilter, basicAuthenticationFactory, remoteLinkPairingService);
        disabledSubtasks = new DisabledSubtasks(context.SyncProfile);
        enabledSubtasks = new EnabledSubtasks(subtasksSynchronizer, tfsService);
        referencedWorkItem = new ReferencedWorkItem(synchronizationLog, context.SyncProfile);
        forcedSynchronization = new ForcedSynchronization(synchronizationService, context, jiraService, analytics);
    }

    /// <summary>
    /// The two predicates before pair construction see raw issue tokens; the ones after it see
    /// pairs whose Issue is the freshly fetched copy. Forced pairs are appended before the
    /// duplicate check and scanned pairs come first. An issue that is both scanned and forced
    /// therefore continues as the unforced pair, and the forced copy is dropped.
    /// </summary>
    public async Task SynchronizeAsync(System.Threading.CancellationToken cancellationToken, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context)
    {
        // CatchExceptions yields one Either per element, holding either an exception or a
        // synchronized pair. Count drives the enumeration and runs each Match callback. Each sync
        // task is blocked on with GetAwaiter().GetResult() as it comes through the chain. The
        // custom-field and link checks throw, so they signal errors rather than skips.
        int synchronizedCount = ZaldaLor.Synchronizer.Tfs4jira2.Extensions.SkipExceptions.CatchExceptions(
                (await jiraService.GetAllIssuesToSyncAsync(context.SyncProfile.LastSuccessfulScan, context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                    .Filter(issue => skipIssues.ShouldKeep(issue, context, cancellationToken))
                    .Filter(issue => issueCustomField.VerifyCustomField(issue))
                    .Select((Newtonsoft.Json.Linq.JToken issue) => new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair(context, issue, jiraService, analytics, isMarkedForForcedSynchronization: false, cancellationToken))
                    .Append(forcedSynchronization.GetIssuesMarkedForForcedSynchronization(cancellationToken))
                    .Filter(pair => duplicateIssues.NotADuplicate(pair.Issue))
                    .Filter(pair => issueFilter.NotInFilter(pair.Issue))
                    .Filter(pair => disabledSubtasks.NotASubtaskForDisabledSubtaskSync(pair.Issue))
                    .Filter(pair => enabledSubtasks.ParentInSyncedProjectForSubtasks(pair.Issue, context, cancellationToken))
                    .Filter(pair => issueWorkItemRelation.IssueWorkItemLinkIsCorrect(pair))
                    .Filter(pair => referencedWorkItem.WorkItemInSyncedProject(pair))
                    .Filter(pair => issueDirectionOfSynchronization.NewerInJira(pair, context))
                    .Select(async (ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair pair) => await pair.SynchronizeToTfsAsync(simplePairSynchronizer, context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                    .Select((Task<ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair> pair) => pair.GetAwaiter().GetResult()))
            .Select((LanguageExt.Either<System.Exception, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair> either) => either.Match(delegate(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.IssueWorkItemPair syncPair)
            {
                // Uses the pair returned by SynchronizeToTfsAsync, which may differ from the pair
                // that entered it when a side had to be created.
                synchronizationLog.SaveSynchronizationSuccess(context.SyncProfile, syncPair.Issue, syncPair.TfsWorkItem);
            }, delegate(System.Exception ex)
            {
                // Errors from any stage, from the predicates to the sync call, arrive here as the
                // Left value.
                synchronizationLog.SaveSyncError(ex);
            }))
            .Count();
        // The count covers both branches of the Either, so it is the number of outcomes, successes
        // and errors together.
        Log.Debug($"Synchronized {synchronizedCount} issues to workitems.");
    }
}
