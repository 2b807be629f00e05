/*
 * Mirrors a Jira issue's parent onto the parent link of its TFS work item and keeps the store of
 * known hierarchy links in step. Synchronize asks AddOrDeleteLinksInWorkItem to compare three
 * things: the Jira parent key, the stored link for this Jira child, and the work item's current
 * parent id. That method edits the work item's links and reports, through out parameters, which
 * stored link to add or remove. The work item is saved to TFS only when its links changed, and
 * store updates follow the save. The parent's work item id is found by fetching the parent Jira
 * issue and reading the id recorded on it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Generic.Sinks;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Sources.Jira;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Hierarchy
{
	public class JiraToTfsHierarchySynchronizer : IDirectionalHierarchySynchronizer
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof (JiraToTfsHierarchySynchronizer));
		
		private readonly IJiraSource jiraSource;
		private readonly IItemsSink tfsSink;
		private readonly JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster;
		private readonly IKnownHierarchyLinksService knownHierarchyLinksService;

		public JiraToTfsHierarchySynchronizer(IJiraSource jiraSource,
            IItemsSink tfsSink,
            JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster,
            IKnownHierarchyLinksService knownHierarchyLinksService)
        {
			this.jiraSource = jiraSource;
			this.tfsSink = tfsSink;
			this.jiraSynchronizedWorkItemCaster = jiraSynchronizedWorkItemCaster;
			this.knownHierarchyLinksService = knownHierarchyLinksService;
        }

		public async Task Synchronize(IItem workItem, IJiraIssue issueModel, SynchronizationContext context, CancellationToken cancellationToken)
        {
			Option<KnownHierarchyLink> linkToRemoveFromDb;
            Option<KnownHierarchyLink> linkToAddToDb;
			// Both out values are always assigned, even when the method returns false, so the
			// store update below can run without a TFS save.
			if (AddOrDeleteLinksInWorkItem(issueModel, workItem, context.SynchronizationProfile, out linkToRemoveFromDb, out linkToAddToDb))
			{
				Log.Debug("Saving hierarchy links changes to TFS");
				await tfsSink.SaveAsync(workItem, cancellationToken).ConfigureAwait(false);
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
        }

        /// <summary>
        /// Returns true only when the work item's parent links were edited. Its checks run in a
        /// fixed order, and the earlier skips rely on the stored link and on equality of Options.
        /// </summary>
        private bool AddOrDeleteLinksInWorkItem(IJiraIssue issueModel, IItem workItem, SynchronizationProfile synchronizationProfile, out Option<KnownHierarchyLink> linkToRemoveFromDb, out Option<KnownHierarchyLink> linkToAddToDb)
        {
            linkToAddToDb = Option<KnownHierarchyLink>.None;
            linkToRemoveFromDb = Option<KnownHierarchyLink>.None;
			var parentJiraIssueKey = issueModel.Parent.Value;
            var linkInDatabase = knownHierarchyLinksService.GetLinkByJiraChild(issueModel.Key, synchronizationProfile);
            // Optional turns a null stored parent key into None. When the stored key equals the
            // Jira parent key, the method returns false at once, with nothing to save anywhere.
            var parentInDatabase = linkInDatabase.Bind(link => Prelude.Optional(link.ParentJiraIssueKey));
                
			//skip if relation is already saved in the database
			if (parentInDatabase.IsSome && parentJiraIssueKey.Equals(parentInDatabase))
            {
                Log.Debug($"The hierarchy link to parent {parentJiraIssueKey} is already saved in the database. Skipping.");
                return false;
            }

			// Jira has no parent but the store still holds one, so the TFS parent is removed and
			// the stored link dropped without consulting the work item's current parent.
			if (parentInDatabase.IsSome && parentJiraIssueKey.IsNone)
			{
				Log.Debug($"Removing TFS work item's #{workItem.Id} parent ({parentInDatabase.ValueUnsafe()})");
				workItem.ItemsLinkCollection.RemoveParent();
				linkToRemoveFromDb = linkInDatabase;
				return true;
			}

            //find parent workItem id
            var parentWorkItemId = parentJiraIssueKey
                .Bind(parentKey => GetSynchronizedWorkItemIdForIssue(parentKey, synchronizationProfile));
            
            // parentWorkItemId above is None when the issue has no parent or the parent issue
            // yields no work item id; comparing it with the current TFS parent decides the
            // remaining branches.
            var existedParentWorkItemId = workItem.ItemsLinkCollection.GetParentId();
            
			//skip if already has a right value
			if (parentWorkItemId.Equals(existedParentWorkItemId))
			{
				var existedParentAsString = existedParentWorkItemId.IsNone
					? "Empty"
					: existedParentWorkItemId.Value().ToString();
				Log.Debug(
					$"Skipping setting TFS work item's #{workItem.Id} parent, because it already has a right value ({existedParentAsString})");
				// Reaching here means the store did not hold this parent key, so a matching TFS
				// parent is recorded in the store only, and nothing is saved to TFS.
				if (existedParentWorkItemId.IsSome)
				{
					// parentWorkItemId being Some implies the Jira parent key is Some, since the
					// id was obtained by Bind over that key.
					linkToAddToDb = GetLinkToCreateInDb(issueModel, workItem.Id, parentWorkItemId.Value(), synchronizationProfile);
				}
				return false;
			}

            //remove if parent is empty
            if (parentWorkItemId.IsNone && existedParentWorkItemId.IsSome)
            {
                Log.Debug($"Removing TFS work item's #{workItem.Id} parent ({existedParentWorkItemId.Value()})");
                // Reached when the Jira side yields no parent work item but TFS has one.
                workItem.ItemsLinkCollection.RemoveParent();
                linkToRemoveFromDb = linkInDatabase;
                return true;
            }
            
            //set parent
            if (parentWorkItemId.IsSome && existedParentWorkItemId.IsNone)
            {
                Log.Debug($"Setting TFS work item's #{workItem.Id} parent to: {parentWorkItemId.Value()}");
                // Reached when TFS has no parent yet; the new link is recorded once the work item
                // is saved.
                workItem.ItemsLinkCollection.AddParent(parentWorkItemId.Value());
				linkToAddToDb = GetLinkToCreateInDb(issueModel, workItem.Id, parentWorkItemId.Value(), synchronizationProfile);
                return true;
            }
            
            //change parent
            if (parentWorkItemId.IsSome && existedParentWorkItemId.IsSome)
            {
                // Both sides have different parents, so the stored link for the old parent is
                // removed and one for the new parent is added.
                Log.Debug($"Replacing TFS work item's #{workItem.Id} parent ({existedParentWorkItemId.Value()}) to: {parentWorkItemId.Value()}");
                workItem.ItemsLinkCollection.AddParent(parentWorkItemId.Value());
                linkToRemoveFromDb = linkInDatabase;
                linkToAddToDb = GetLinkToCreateInDb(issueModel, workItem.Id, parentWorkItemId.Value(), synchronizationProfile);
            }

            // After the equality check, None on both sides cannot occur, and the other two mixed
            // cases return early, so only the change branch reaches this return.
            return true;
        }

        private Option<KnownHierarchyLink> GetLinkToCreateInDb(IJiraIssue issueModel, int childWorkItemId, int parentWorkItemId, SynchronizationProfile synchronizationProfile)
        {
	        // The parent key comes from the Jira issue model, not from the work item, so callers
	        // must only invoke this when that parent is present.
	        return new KnownHierarchyLink(issueModel.Key, issueModel.Parent.Value.ValueUnsafe(), childWorkItemId, parentWorkItemId, synchronizationProfile.Guid);
        }
        
        private Option<int> GetSynchronizedWorkItemIdForIssue(string issueKey, SynchronizationProfile synchronizationProfile)
        {
			// Fetches the parent issue from Jira and reads from it the id of the work item it is
			// synchronized with.
			var issue = jiraSource.GetIssue(issueKey, synchronizationProfile); 
			return jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(issue);			
		}
    }
}
