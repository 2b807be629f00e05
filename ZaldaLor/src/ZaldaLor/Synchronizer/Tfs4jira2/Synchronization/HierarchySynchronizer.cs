/*
 * Mirrors the parent-child hierarchy between a Jira issue and its paired TFS work item, in one
 * direction per call. Jira to TFS reads the issue's parent key, loads that parent issue and asks
 * the work item caster for its linked work item id. That id becomes the work item's parent if it
 * differs. TFS to Jira reads the work item's parent id, loads that work item, asks the issue
 * caster for its linked Jira key and passes the loaded parent issue model to the issue's
 * SetNewParent. In both directions an unresolved parent leaves the existing parent in place, and
 * the pair is changed in place.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization
{
    public class HierarchySynchronizer : ISynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HierarchySynchronizer));

        private readonly IJiraSource jiraSource;
        private readonly IItemsSource tfsSource;
        private readonly JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster;
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster;

        public HierarchySynchronizer(
            IJiraSource jiraSource,
            IItemsSource tfsSource,
            JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster,
            TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster)
        {
            this.jiraSource = jiraSource;
            this.tfsSource = tfsSource;
            this.jiraSynchronizedWorkItemCaster = jiraSynchronizedWorkItemCaster;
            this.tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster;
        }

        /// <summary>
        /// Returns the same pair instance; any hierarchy change is made by mutating its issue and
        /// work item.
        /// </summary>
        public async Task<Tuple<IJiraIssue, IItem>> Synchronize(
            Tuple<IJiraIssue, IItem> pairToSynchronize,
            SynchronizationDirection synchronizationDirection,
            SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            var issueModel = pairToSynchronize.Item1;
            var workItem = pairToSynchronize.Item2;

            Log.Debug($"Hierarchy synchronization between Jira issue {issueModel.Key} and TFS work item #{workItem.Id}");

            // Subtasks are returned untouched in both directions, before the direction is looked
            // at.
            if (issueModel.IsSubtask)
            {
                Log.Debug($"Skipping hierarchy synchronization, because Jira issue {issueModel} is a subtask");
                return pairToSynchronize;
            }

            // A direction other than these two falls through and leaves the pair unchanged.
            switch (synchronizationDirection)
            {
                case SynchronizationDirection.JiraToTfs:
                    SynchronizeFromJiraToTfs(issueModel, workItem, context.SynchronizationProfile);
                    break;
                case SynchronizationDirection.TfsToJira:
                    await SynchronizeFromTfsToJira(workItem, issueModel, context, cancellationToken);
                    break;
            }

            return pairToSynchronize;
        }

        public void SynchronizeFromJiraToTfs(
            IJiraIssue issueModel,
            IItem workItem,
            SynchronizationProfile synchronizationProfile)
        {
            // Bind turns two cases into None: an issue without a parent key, and a parent issue
            // for which the caster finds no work item id. Example: parent key PRJ-5 whose issue
            // records work item 42 gives Some(42).
            var optionalParentWorkItemId =
                issueModel.Parent.Value.Bind(
                    parentKey => GetSynchronizedWorkItemIdForIssue(parentKey, synchronizationProfile));

            SetWorkItemParentIfNeeded(workItem, optionalParentWorkItemId);
        }

        public async Task SynchronizeFromTfsToJira(
            IItem workItem,
            IJiraIssue issueModel,
            SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            var optionalWorkItemParentId = workItem.ItemsLinkCollection.GetParentId();

            // The Jira key is looked up only when a TFS parent exists; otherwise the Jira parent
            // is kept as it is.
            if (optionalWorkItemParentId.IsSome)
            {
                var optionalParentIssueKey = await GetSynchronizedIssueKeyForWorkItem(optionalWorkItemParentId.Value(), context, cancellationToken)
                        .ConfigureAwait(false);
                SetIssueParentIfNeeded(issueModel, optionalParentIssueKey, context);
            }
            else if (optionalWorkItemParentId.IsNone)
            {
                Log.Debug($"Skipping setting Jira issue's {issueModel} parent, TFS work item's parent not found");
            }
        }

        private void SetWorkItemParentIfNeeded(IItem workItem, Option<int> parentWorkItemId)
        {
            if (parentWorkItemId.IsNone)
            {
                Log.Debug(
                    $"Skipping setting TFS work item's #{workItem.Id} parent, because removing parents is disabled");
                return;
            }

            var currentWorkItemParentId = workItem.ItemsLinkCollection.GetParentId();

            // Example: a current parent of 17 and a wanted parent of 42 adds 42; a current parent
            // already equal to 42 leaves the links alone.
            if (currentWorkItemParentId.IsNone || !currentWorkItemParentId.Equals(parentWorkItemId))
            {
                Log.Debug($"Setting TFS work item's #{workItem.Id} parent to: {parentWorkItemId}");
                workItem.ItemsLinkCollection.AddParent(parentWorkItemId.Value());
            }
        }

        private void SetIssueParentIfNeeded(
            IJiraIssue issueModel,
            Option<string> parentIssueKey,
            SynchronizationContext context)
        {
            if (parentIssueKey.IsNone)
            {
                Log.Debug($"Skipping setting Jira issue's {issueModel} parent, because removing parents is disabled");
                return;
            }

            // Loads the parent issue model from Jira; SetNewParent needs the model, not just the
            // key, because it checks whether the parent is an epic.
            var parentModel = parentIssueKey.Map(parentKey => jiraSource.GetIssueModel(parentKey, context));
            issueModel.SetNewParent(parentModel);
        }

        private Option<int> GetSynchronizedWorkItemIdForIssue(string issueKey, SynchronizationProfile synchronizationProfile)
        {
            // Fetches the parent issue's raw JSON by key; the caster reads from it the work item
            // id the issue was synchronized with.
            var issueToken = jiraSource.GetIssue(issueKey, synchronizationProfile);
            return jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(issueToken);
        }

        private async Task<Option<string>> GetSynchronizedIssueKeyForWorkItem(
            int workItemId,
            SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            // Loads the parent work item itself, because the caster reads the linked Jira key from
            // it according to the profile.
            IItem item = await tfsSource.GetItem(workItemId, cancellationToken).ConfigureAwait(false);
            return tfsSynchronizedIssueCaster.GetIssueKeyFromWorkItem(item, context.SynchronizationProfile);
        }
    }
}
