/*
 * Holds one Jira issue and its TFS work item as a unit, together with a forced flag, and drives
 * their synchronization in either direction. Two constructors start from one side: from an issue
 * they read the work item id from the profile's custom field, and from a work item they read the
 * issue key the caster finds on it. Both then go through Construct, which fetches whichever side
 * has a non-empty identifier. The other two constructors take items that are already loaded. The
 * sync methods report to analytics and choose between updating an existing pair and creating the
 * missing side.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Helpers;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

public class IssueWorkItemPair
{
    private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization.SingleSynchronizationCycle));
    private readonly ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.TfsSynchronizedIssueCaster();
    /// <summary>
    /// Receives start, success and failure events from the sync methods; the two loading
    /// constructors reject null.
    /// </summary>
    private readonly ZaldaLor.Synchronizer.Analytics.IAnalytics analytics;

    /// <summary>
    /// Null when no issue is linked. The sync methods treat a null IssueKey or WorkItemId as a pair
    /// whose other side must be created.
    /// </summary>
    public string IssueKey { get; private set; }

    public string WorkItemId { get; private set; }

    public bool IsMarkedForForcedSynchronization { get; private set; }

    public Newtonsoft.Json.Linq.JToken Issue { get; private set; }

    public ZaldaLor.Synchronizer.Connectors.Generic.Models.IItem TfsWorkItem { get; private set; }

    /// <summary>
    /// Sets only the identifiers that are non-empty and leaves the others null. It loads the issue
    /// by key through the Jira service and the work item by parsed id through the connector's items
    /// source, waiting synchronously for the result. The Issue property is therefore the copy
    /// fetched here, not the token the caller passed in.
    /// </summary>
    private void Construct(string issueKey, string workItemId, bool isMarkedForForcedSynchronization, ZaldaLor.Synchronizer.Services.IJiraService jiraService, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
    {
        IsMarkedForForcedSynchronization = isMarkedForForcedSynchronization;
        if (!string.IsNullOrEmpty(issueKey))
        {
            IssueKey = issueKey;
            Issue = jiraService.GetIssue(IssueKey, context.SyncProfile);
        }
        if (!string.IsNullOrEmpty(workItemId))
        {
            try
            {
                WorkItemId = workItemId;
                ZaldaLor.Synchronizer.Connectors.Generic.Sources.IItemsSource itemsSource = context.TfsConnector.GetItemsSource();
                // int.Parse needs a plain integer. A value such as "12a" throws FormatException,
                // which is logged and rethrown unchanged, so it escapes the constructors'
                // SynchronizationException catch without being wrapped.
                TfsWorkItem = itemsSource.GetItem(int.Parse(WorkItemId), cancellationToken).SynchronouslyGetResult();
            }
            catch (FormatException ex)
            {
                Log.Warn("Wrong format of work itme relation in Jira. Please check custom field value in Jira", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Builds from a Jira issue, using the text of the profile's custom field as the work item id.
    /// When that field holds JSON null its text is empty, so Construct leaves WorkItemId null and
    /// the pair is later treated as needing a new work item.
    /// </summary>
    public IssueWorkItemPair(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, Newtonsoft.Json.Linq.JToken issue, ZaldaLor.Synchronizer.Services.IJiraService jiraService, ZaldaLor.Synchronizer.Analytics.IAnalytics analytics, bool isMarkedForForcedSynchronization, System.Threading.CancellationToken cancellationToken)
    {
        this.analytics = analytics ?? throw new ArgumentNullException("analytics");
        try
        {
            string issueKey = issue["key"].Value<string>();
            Newtonsoft.Json.Linq.JToken workItemIdToken = issue["fields"][context.SyncProfile.JiraTfsCustomFieldId];
            // A missing field makes workItemIdToken null and this throws NullReferenceException;
            // VerifyCustomField runs earlier in the cycle to exclude that case.
            string workItemId = workItemIdToken.ToString();
            Construct(issueKey, workItemId, isMarkedForForcedSynchronization, jiraService, context, cancellationToken);
        }
        catch (ZaldaLor.Synchronizer.Exceptions.SynchronizationException inner)
        {
            throw new JiraIssueSynchronizationException(issue, inner);
        }
    }

    /// <summary>
    /// Builds from a TFS work item: its id becomes WorkItemId. A None from the caster becomes an
    /// empty string, so Construct skips the Jira fetch and IssueKey stays null.
    /// </summary>
    public IssueWorkItemPair(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, ZaldaLor.Synchronizer.Connectors.Generic.Models.IItem wi, ZaldaLor.Synchronizer.Services.IJiraService jiraService, ZaldaLor.Synchronizer.Analytics.IAnalytics analytics, bool isMarkedForForcedSynchronization, System.Threading.CancellationToken cancellationToken)
    {
        this.analytics = analytics ?? throw new ArgumentNullException("analytics");
        try
        {
            int id = wi.Id;
            string workItemId = id.ToString();
            string issueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(wi, context.SyncProfile).Some((string key) => key).None(string.Empty);
            Construct(issueKey, workItemId, isMarkedForForcedSynchronization, jiraService, context, cancellationToken);
        }
        catch (ZaldaLor.Synchronizer.Exceptions.SynchronizationException inner)
        {
            throw new WorkItemSynchronizationException(wi, inner);
        }
    }

    /// <summary>
    /// Takes both items already loaded and derives the identifiers from them without any service
    /// call; analytics stays unset.
    /// </summary>
    public IssueWorkItemPair(ZaldaLor.Synchronizer.Connectors.Generic.Models.IItem tfsWorkItem, Newtonsoft.Json.Linq.JToken issue, bool isMarkedForForcedSynchronization)
    {
        TfsWorkItem = tfsWorkItem;
        Issue = issue;
        IsMarkedForForcedSynchronization = isMarkedForForcedSynchronization;
        WorkItemId = tfsWorkItem.Id.ToString();
        IssueKey = issue["key"].Value<string>();
    }

    /// <summary>
    /// Takes items and identifiers exactly as given, with no check that they agree; analytics is
    /// optional.
    /// </summary>
    public IssueWorkItemPair(ZaldaLor.Synchronizer.Connectors.Generic.Models.IItem tfsWorkItem, Newtonsoft.Json.Linq.JToken issue, bool isMarkedForForcedSynchronization, string issueKey, string workItemId, ZaldaLor.Synchronizer.Analytics.IAnalytics analytics = null)
    {
        TfsWorkItem = tfsWorkItem;
        Issue = issue;
        IsMarkedForForcedSynchronization = isMarkedForForcedSynchronization;
        IssueKey = issueKey;
        WorkItemId = workItemId;
        this.analytics = analytics;
    }

    /// <summary>
    /// Sends the start event before timing begins, then runs the internal sync inside the duration
    /// wrapper under the Jira-to-TFS event name. A SynchronizationException is reported as a
    /// failure and rethrown wrapped with this pair; any other exception passes through without a
    /// failure event.
    /// </summary>
    public async Task<IssueWorkItemPair> SynchronizeToTfsAsync(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer simplePairSynchronizer, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            analytics.PeriodicItemSynchronizationStarted(context.SyncSessionId, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.JiraToTfs, context.License?.LicenseId, context.SyncProfile);
            return await ZaldaLor.Synchronizer.Common.FunctionalityTimingWrapper.RunFunctionWithDurationMeasureAndReturnResult(async () => await SynchronizeToTfsAsyncInternal(simplePairSynchronizer, context, cancellationToken), ZaldaLor.Synchronizer.Common.PerformanceEventsNames.SingleJiraToTfsItemSync);
        }
        catch (ZaldaLor.Synchronizer.Exceptions.SynchronizationException e)
        {
            analytics.PeriodicItemSynchronizationFailed(context.SyncSessionId, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.JiraToTfs, context.License?.LicenseId, context.SyncProfile);
            throw new SyncPairSynchronizationException(this, e);
        }
    }

    /// <summary>
    /// Works like the Jira-to-TFS entry point, except that the start event is sent from inside the
    /// timed internal method, so it falls within the measured duration.
    /// </summary>
    public async Task<IssueWorkItemPair> SynchronizeToJiraAsync(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer simplePairSynchronizer, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            return await ZaldaLor.Synchronizer.Common.FunctionalityTimingWrapper.RunFunctionWithDurationMeasureAndReturnResult(async () => await SynchronizeToJiraAsyncInternal(simplePairSynchronizer, context, cancellationToken), ZaldaLor.Synchronizer.Common.PerformanceEventsNames.SingleTfsToJiraItemSync);
        }
        catch (ZaldaLor.Synchronizer.Exceptions.SynchronizationException e)
        {
            analytics.PeriodicItemSynchronizationFailed(context.SyncSessionId, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.TfsToJira, context.License?.LicenseId, context.SyncProfile);
            throw new SyncPairSynchronizationException(this, e);
        }
    }

    /// <summary>
    /// With both identifiers present, updates the existing pair through SynchronizePairAsync;
    /// otherwise it creates a Jira issue from the work item synchronously. For example, a pair
    /// built from work item 42 with no linked key has a null IssueKey and takes the creation path.
    /// Success is reported only when the chosen call returns normally.
    /// </summary>
    private async Task<IssueWorkItemPair> SynchronizeToJiraAsyncInternal(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer simplePairSynchronizer, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
    {
        analytics.PeriodicItemSynchronizationStarted(context.SyncSessionId, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.TfsToJira, context.License?.LicenseId, context.SyncProfile);
        IssueWorkItemPair result;
        if (IssueKey != null && WorkItemId != null)
        {
            Log.Debug("Synchronize workitem: " + WorkItemId + " to issue:" + IssueKey);
            result = await simplePairSynchronizer.SynchronizePairAsync(this, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.TfsToJira, context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        else
        {
            Log.Debug($"Synchronize workItem:{TfsWorkItem} to a new issue");
            result = simplePairSynchronizer.SynchronizeWorkItem(TfsWorkItem, context, cancellationToken);
        }
        analytics.PeriodicItemSynchronizationSucceeded(context.SyncSessionId, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.TfsToJira, context.License?.LicenseId, context.SyncProfile);
        return result;
    }

    /// <summary>
    /// Makes the same choice in the other direction: a missing WorkItemId leads to
    /// SynchronizeIssue, which gets only the key, and its returned pair is what the caller
    /// receives.
    /// </summary>
    private async Task<IssueWorkItemPair> SynchronizeToTfsAsyncInternal(ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Service.SimplePairSynchronizer simplePairSynchronizer, ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
    {
        IssueWorkItemPair result;
        if (IssueKey != null && WorkItemId != null)
        {
            Log.Debug("Synchronize issue:" + IssueKey + " to wi:" + WorkItemId);
            result = await simplePairSynchronizer.SynchronizePairAsync(this, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.JiraToTfs, context, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        else
        {
            Log.Debug("Synchronize issue:" + IssueKey + " with to a new workItem.");
            result = simplePairSynchronizer.SynchronizeIssue(IssueKey, context, cancellationToken);
        }
        analytics.PeriodicItemSynchronizationSucceeded(context.SyncSessionId, ZaldaLor.Synchronizer.Domain.Entity.SynchronizationDirection.JiraToTfs, context.License?.LicenseId, context.SyncProfile);
        return result;
    }
}
