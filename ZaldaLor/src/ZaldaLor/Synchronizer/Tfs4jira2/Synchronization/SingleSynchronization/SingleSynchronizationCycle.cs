/*
 * Runs one pass of a profile in a fixed order. The guard check comes first, then the awaited
 * Jira-to-TFS cycle, then a blocking pass that sends changed work items to Jira. The constructor
 * builds every helper once from the injected services, and referencedIssue gets the same
 * SynchronizationLog this class saves results to. The work item pass is one chain of filters over
 * IssueWorkItemPair values, consumed by Count at its end. Each result leaves the chain as an
 * Either value and is saved through the log, as a success or as an error.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using ZaldaLor.Synchronizer.Tfs4jira2.Extensions;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

/// <summary>
/// One periodic pass of a profile: the Jira-to-TFS cycle over issues changed since the last
/// successful scan, then the TFS-to-Jira pass over work items changed since then. While the guard
/// stops synchronization without filters nothing runs and the worker is told so by
/// SynchronizationWithoutFiltersStoppedException. Each failing pair is saved as an error and the
/// others go on.
/// </summary>
public class SingleSynchronizationCycle
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SingleSynchronizationCycle));
    private readonly ZaldaLor.Synchronizer.Services.SynchronizationService synchronizationService;
    private readonly ZaldaLor.Synchronizer.Services.IJiraService jiraService;
    private readonly ZaldaLor.Synchronizer.Services.IFilterService filterService;
    private readonly ZaldaLor.Synchronizer.Analytics.IAnalytics analytics;
    private readonly ZaldaLor.Synchronizer.Utils.SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard;
    private readonly JiraSingleSynchronizationCycle jiraSingleSynchronizationCycle;
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer simplePairSynchronizer;
    private readonly SynchronizationLog synchronizationLog;
    private readonly TfsSubtaskFilter tfsSubtaskFilter;
    private readonly DuplicateWorkItems duplicateWorkItems;
    private readonly DuplicateWorkItemsViaHierarchy duplicateWorkItemsViaHierarchy;
    private readonly IssueWorkItemRelation issueWorkItemRelation;
    private readonly ReferencedIssue referencedIssue;
    private readonly ForcedSynchronization forcedSynchronization;

    /// <summary>
    /// Builds every helper here rather than per pass. The Jira-side cycle gets the TFS field
    /// mapper, the subtask filter gets the Jira one, and both the cycle and SimplePairSynchronizer
    /// share the remote link pairing service.
    /// </summary>
    public SingleSynchronizationCycle(SynchronizationContext context, ZaldaLor.Synchronizer.Services.SynchronizationService synchronizationService, ZaldaLor.Synchronizer.Services.ITfsService tfsService, ZaldaLor.Synchronizer.Services.IJiraService jiraService, ZaldaLor.Synchronizer.Services.IFilterService filterService, ZaldaLor.Synchronizer.Services.ISyncProfileService profileService, ZaldaLor.Synchronizer.Services.ICommentSynchronizationService commentsSynchronizer, ISynchronizationFactory synchronizationFactory, ZaldaLor.Synchronizer.Services.ISubtaskSynchronizationService subtaskSynchronizer, ZaldaLor.Synchronizer.Mapping.FieldMapperToTfs fieldMapperToTfs, ZaldaLor.Synchronizer.Mapping.FieldMapperToJira fieldMapperToJira, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira.IJiraSourceFactory jiraSourceFactory, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter.ITfsLinksFilter tfsLinksFilter, ZaldaLor.Synchronizer.Analytics.IAnalytics analytics, ZaldaLor.Synchronizer.Client.IAuthenticationFactory basicAuthenticationFactory, ZaldaLor.Synchronizer.Services.ElementPairing.IPairingService<ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.RemoteLinks.RemoteLinkPair, string, string> remoteLinkPairingService, ZaldaLor.Synchronizer.Utils.SynchronizationWithoutFiltersGuard synchronizationWithoutFiltersGuard)
    {
        this.synchronizationService = synchronizationService;
        this.jiraService = jiraService;
        this.filterService = filterService;
        this.analytics = analytics;
        this.synchronizationWithoutFiltersGuard = synchronizationWithoutFiltersGuard;
        jiraSingleSynchronizationCycle = new JiraSingleSynchronizationCycle(context, synchronizationService, tfsService, jiraService, filterService, profileService, commentsSynchronizer, synchronizationFactory, subtaskSynchronizer, fieldMapperToTfs, jiraSourceFactory, tfsLinksFilter, analytics, basicAuthenticationFactory, remoteLinkPairingService);
        simplePairSynchronizer = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer(jiraService, tfsService, commentsSynchronizer, synchronizationFactory, jiraSourceFactory, tfsLinksFilter, basicAuthenticationFactory, remoteLinkPairingService);
        synchronizationLog = new SynchronizationLog(context.SyncProfile, profileService);
        tfsSubtaskFilter = new TfsSubtaskFilter(synchronizationService, context.SyncProfile, fieldMapperToJira);
        duplicateWorkItems = new DuplicateWorkItems();
        duplicateWorkItemsViaHierarchy = new DuplicateWorkItemsViaHierarchy(profileService);
        issueWorkItemRelation = new IssueWorkItemRelation(context.SyncProfile);
        referencedIssue = new ReferencedIssue(synchronizationLog, context.SyncProfile);
        forcedSynchronization = new ForcedSynchronization(synchronizationService, context, jiraService, analytics);
    }

    public async Task SynchronizeAsync(SynchronizationContext context, CancellationToken cancellationToken)
    {
        // The guard is checked before either direction runs, so a stopped profile changes nothing
        // in this pass and the caller gets the exception instead.
        if (synchronizationWithoutFiltersGuard.ShouldPeriodicSynchronizationBeStopped(context.SyncProfile))
        {
            throw new ZaldaLor.Synchronizer.Exceptions.SynchronizationWithoutFiltersStoppedException();
        }

        // The Jira-side cycle is awaited to its end before work items are read, so the two
        // directions never run at the same time within one pass.
        await jiraSingleSynchronizationCycle.SynchronizeAsync(cancellationToken, context).ConfigureAwait(false);
        SynchronizeWorkItems(context, cancellationToken);
    }

    private void SynchronizeWorkItems(SynchronizationContext context, CancellationToken cancellationToken)
    {
        var workItems = context.TfsConnector.GetItemsSource().GetWorkItemsToSync(cancellationToken);
        // Order matters here. Skipped and profile-filtered work items are dropped first, then
        // subtasks, and only then are pairs built. Forced pairs are appended after that point, so
        // they bypass those three filters. They still pass the duplicate, hierarchy, relation,
        // project and direction checks, and regular pairs come before them. The async hierarchy
        // check and the synchronization are blocked on with GetAwaiter().GetResult(), so pairs are
        // handled one after another on this thread. CatchExceptions turns the results into Either
        // values, and Match saves each one as a success or an error.
        int synchronizedCount = filterService.FilterWorkItems(context.SyncProfile, synchronizationService.RemoveWorkitemsToSkip(workItems, context, cancellationToken))
            .Filter(workItem => tfsSubtaskFilter.ShouldKeep(workItem, context, cancellationToken))
            .Select(workItem => new IssueWorkItemPair(context, workItem, jiraService, analytics, isMarkedForForcedSynchronization: false, cancellationToken))
            .Append(forcedSynchronization.GetWorkItemsMarkedForForcedSynchronization(cancellationToken))
            .Filter(pair => duplicateWorkItems.NotADuplicate(pair.TfsWorkItem))
            .Filter(pair => !duplicateWorkItemsViaHierarchy.DuplicatedDueToHierarchySync(pair.IssueKey, pair.WorkItemId, context.SyncProfile, cancellationToken).GetAwaiter().GetResult())
            .Filter(pair => issueWorkItemRelation.IssueWorkItemLinkIsCorrect(pair))
            .Filter(pair => referencedIssue.IssueInSyncedProject(pair))
            .Filter(pair => NewerInTfs(pair, context))
            .Select(pair => pair.SynchronizeToJiraAsync(simplePairSynchronizer, context, cancellationToken).GetAwaiter().GetResult())
            .CatchExceptions()
            .Select(either => either.Match(
                syncPair => synchronizationLog.SaveSynchronizationSuccess(context.SyncProfile, syncPair.Issue, syncPair.TfsWorkItem),
                ex => synchronizationLog.SaveSyncError(ex)))
            .Count();
        Log.Debug($"Synchronized {synchronizedCount} workitems to issues.");
    }

    /// <summary>
    /// A work item without an issue goes to Jira when the profile synchronizes toward Jira; a
    /// linked pair goes when the computed direction is TfsToJira.
    /// </summary>
    private bool NewerInTfs(IssueWorkItemPair pair, SynchronizationContext context)
    {
        // A work item with no linked issue has no direction to compare, so only the profile's
        // direction bits decide. For example, a profile whose SyncDirection lacks the TfsToJira
        // bit gives 0 here, and the new work item is not sent.
        if (pair.Issue == null)
        {
            return (context.SyncProfile.SyncDirection & ZaldaLor.Synchronizer.Services.SyncDirection.TfsToJira) != 0;
        }

        // A linked pair goes to Jira only when the computed direction is exactly TfsToJira. Any
        // other result, such as JiraToTfs, drops it from this pass.
        try
        {
            return synchronizationService.GetSynchronizationDirection(pair.Issue, pair.TfsWorkItem, context, pair.IsMarkedForForcedSynchronization) == ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.TfsToJira;
        }
        catch (ZaldaLor.Synchronizer.Exceptions.SynchronizationException e)
        {
            // The failure is wrapped with its pair so that the error can be saved against both the
            // issue and the work item, not only reported as a bare SynchronizationException.
            throw new SyncPairSynchronizationException(pair, e);
        }
    }
}
