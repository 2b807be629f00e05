/*
 * Mirrors a TFS work item's parent link onto the parent of its Jira issue and keeps the store of
 * known hierarchy links in step. AddOrDeleteLinksInIssue compares three things: the work item's
 * parent id, the stored link keyed by the TFS child, and the issue's current parent key. It
 * changes the issue model's parent and reports, through out parameters, which stored link to add
 * or remove. The parent's Jira key is obtained by loading the parent work item and reading its key
 * through TfsSynchronizedIssueCaster, blocking on that async call. The Jira issue is saved only
 * when changed, and store updates follow the save.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sources;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Configuration;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.FieldsFilter;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sink;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Domain;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Mapping;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;
using Unit = LanguageExt.Unit;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Hierarchy
{
	public class TfsToJiraHierarchySynchronizer : IDirectionalHierarchySynchronizer
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (TfsToJiraHierarchySynchronizer));
		private readonly IJiraSource jiraSource;
		private readonly IItemsSource tfsSource;
		private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster;
		private readonly IJiraSink jiraSink;
		private readonly IKnownHierarchyLinksService knownHierarchyLinksService;

		public TfsToJiraHierarchySynchronizer(IJiraSource jiraSource,
			IItemsSource tfsSource,
			IJiraSink jiraSink,
			TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster,
			IKnownHierarchyLinksService knownHierarchyLinksService)
		{
			this.jiraSource = jiraSource;
			this.tfsSource = tfsSource;
			this.tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster;
			this.jiraSink = jiraSink;
			this.knownHierarchyLinksService = knownHierarchyLinksService;
		}
		
		/// <summary>
		/// Runs entirely synchronously, including the Jira save, and returns an already completed
		/// task.
		/// </summary>
		public Task Synchronize(IItem workItem, IJiraIssue issueModel, SynchronizationContext context, CancellationToken cancellationToken)
        {
	        Option<KnownHierarchyLink> linkToRemoveFromDb;
	        Option<KnownHierarchyLink> linkToAddToDb;
	        if (AddOrDeleteLinksInIssue(issueModel, workItem, context, cancellationToken, out linkToRemoveFromDb, out linkToAddToDb))
	        {
		        Log.Debug("Saving hierarchy links changes to Jira");
		        jiraSink.SaveJiraIssue(issueModel);
	        }

	        Log.Debug("Saving hierarchy links changes to database");
	        // The new link is saved before the old one is removed; in the change-parent case both
	        // are set.
	        linkToAddToDb.IfSome(link =>
	        {
		        knownHierarchyLinksService.Save(link);
	        });
	        linkToRemoveFromDb.IfSome(link =>
	        {
		        knownHierarchyLinksService.Remove(link);
	        });
	        return Task.CompletedTask;
        }

        private bool AddOrDeleteLinksInIssue(IJiraIssue issueModel, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken, out Option<KnownHierarchyLink> linkToRemoveFromDb, out Option<KnownHierarchyLink> linkToAddToDb)
        {
	        linkToAddToDb = Option<KnownHierarchyLink>.None;
	        linkToRemoveFromDb = Option<KnownHierarchyLink>.None;
	        var parentWorkItemId = workItem.ItemsLinkCollection.GetParentId();
	        var linkInDatabase = knownHierarchyLinksService.GetLinkByTfsChild(workItem.Id, context.SynchronizationProfile);
	        // When the stored parent work item id equals the current TFS parent, the method
	        // returns false with nothing to save anywhere.
	        var parentInDatabase = linkInDatabase.Map(link => link.ParentTfsWorkItemId);
	        
	        //skip if relation is already saved in the database
	        if (parentInDatabase.IsSome && parentWorkItemId.Equals(parentInDatabase))
	        {
		        Log.Debug($"The hierarchy link to parent {parentWorkItemId} is already saved in the database. Skipping.");
		        return false;
	        }
	        
	        // The work item has no parent but the store still holds one, so the Jira parent is
	        // cleared and the stored link dropped.
	        if (parentInDatabase.IsSome && parentWorkItemId.IsNone)
	        {
		        Log.Debug($"Removing TFS work item's #{workItem.Id} parent ({parentInDatabase.ValueUnsafe()})");
		        issueModel.SetNewParent(Option<IJiraIssue>.None);
		        linkToRemoveFromDb = linkInDatabase;
		        return true;
	        }

	        //find parent issue key
	        var parentIssueKey = parentWorkItemId
		        .Bind(workItemId => GetSynchronizedIssueKeyForWorkItem(workItemId, context.SynchronizationProfile, cancellationToken).SynchronouslyGetResult());

	        // The parent issue model is loaded only when a parent key was found; the set and
	        // change branches need it as the new parent.
	        var parentIssueModel = parentIssueKey.Map(parentKey => jiraSource.GetIssueModel(parentKey, context));
	        // The current Jira parent key, compared with the key derived from TFS to pick one of
	        // the branches below.
	        var existedParentIssueKey = issueModel.Parent.Value;
	        
	        //skip if already has a right value
	        if (parentIssueKey.Equals(existedParentIssueKey))
	        {
		        var existedParentAsString = existedParentIssueKey.IsNone
			        ? "Empty"
			        : existedParentIssueKey.ValueUnsafe();
		        Log.Debug(
			        $"Skipping setting TFS work item's #{workItem.Id} parent, because it already has a right value ({existedParentAsString})");
		        // Reaching here means the store did not hold this parent. parentIssueKey being
		        // Some makes both parentIssueModel and parentWorkItemId Some, so the link can be
		        // built and recorded without a Jira save.
		        if (existedParentIssueKey.IsSome)
		        {
			        linkToAddToDb = GetLinkToCreateInDb(issueModel, parentIssueModel.ValueUnsafe(), workItem.Id, parentWorkItemId.ValueUnsafe(), context.SynchronizationProfile);
		        }
				return false;
	        }

	        //remove if parent is empty
	        if (parentIssueKey.IsNone && existedParentIssueKey.IsSome)
	        {
		        // Reached when the work item has no parent, or its parent yields no Jira key
		        // (including a NONE marker), while the issue has a parent.
		        Log.Debug($"Removing Jira issue's #{issueModel.Key} parent ({existedParentIssueKey.ValueUnsafe()})");
		        issueModel.SetNewParent(Option<IJiraIssue>.None);
		        linkToRemoveFromDb = linkInDatabase;
		        return true;
	        }
            
	        //set parent
	        if (parentIssueKey.IsSome && existedParentIssueKey.IsNone)
	        {
		        Log.Debug($"Setting Jira issue's #{issueModel.Key} parent to: {parentIssueKey.ValueUnsafe()}");
		        // The issue had no parent, so the loaded parent model is attached and the new link
		        // is recorded after the save.
		        issueModel.SetNewParent(parentIssueModel);
				linkToAddToDb = GetLinkToCreateInDb(issueModel, parentIssueModel.ValueUnsafe(), workItem.Id, parentWorkItemId.ValueUnsafe(), context.SynchronizationProfile);
		        return true;
	        }
            
	        //change parent
	        if (parentIssueKey.IsSome && existedParentIssueKey.IsSome)
	        {
		        Log.Debug($"Replacing Jira issue's #{issueModel.Key} parent ({existedParentIssueKey.ValueUnsafe()}) to: {parentIssueKey.ValueUnsafe()}");
		        // Both sides have different parents, so the stored link for the old parent is
		        // removed and one for the new parent is added.
		        issueModel.SetNewParent(parentIssueModel);
		        linkToRemoveFromDb = linkInDatabase;
		        linkToAddToDb = GetLinkToCreateInDb(issueModel, parentIssueModel.ValueUnsafe(), workItem.Id, parentWorkItemId.ValueUnsafe(), context.SynchronizationProfile);
	        }

	        // None on both sides is caught by the equality check, and the mixed cases return
	        // early, so only the change branch reaches this return.
	        return true;
        }

        private Option<KnownHierarchyLink> GetLinkToCreateInDb(IJiraIssue issueModel, IJiraIssue parentIssueModel, int childWorkItemId, int parentWorkItemId, SynchronizationProfile synchronizationProfile)
        {
	        // Both Jira keys come from the issue models, and both TFS ids come from the caller.
	        return new KnownHierarchyLink(issueModel.Key, parentIssueModel.Key, childWorkItemId, parentWorkItemId, synchronizationProfile.Guid);
        }
        
        /// <summary>
        /// The caster chooses between the custom field and history markers from the profile; in
        /// field mode, a parent work item lacking the field throws.
        /// </summary>
        private async Task<Option<string>> GetSynchronizedIssueKeyForWorkItem(int workItemId, SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
	        var workItem = await tfsSource.GetItem(workItemId, cancellationToken).ConfigureAwait(false);
	        return tfsSynchronizedIssueCaster.GetIssueKeyFromWorkItem(workItem, synchronizationProfile);
        }
	}

}
