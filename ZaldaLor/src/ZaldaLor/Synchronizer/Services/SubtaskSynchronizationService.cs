/*
 * Resolves and maintains subtask-to-parent relationships on both sides of a sync. On the TFS side
 * this uses parent links of the link type named in the sync profile. On the Jira side it uses the
 * parent key in the issue JSON. Each TFS operation first looks up that link type, and a null
 * result turns parent lookup, linking and unlinking into no-ops. Linking is delegated to
 * SubTaskLinks, while parent lookup and unlinking use SubtaskParentPredicate, which repeats
 * SubTaskLinks.ParentPredicate's test; the two must stay equal, or the link that is written will
 * not be the link that is later found.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Connectors;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Connectors.Tfs.Models.Links;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace ZaldaLor.Synchronizer.Services
{
    public class SubtaskSynchronizationService : ISubtaskSynchronizationService
    {
        private readonly SubTaskLinks subTaskLinks;
        private readonly IJiraService _jiraService;
        private static readonly ILog Log = LogManager.GetLogger(typeof(SubtaskSynchronizationService));
        public SubtaskSynchronizationService(IJiraService jiraService)
        {
            _jiraService = jiraService;
            subTaskLinks = new SubTaskLinks();

        }

        /// <summary>
        /// The match on TfsLinkTypeForSubtasks is ordinal, so case must agree exactly. Link types
        /// are fetched again on every call. The result is null when the direction is None or when
        /// no type matches.
        /// </summary>
        private ITfsWorkItemLinkType GetSubtaskTfsWorkItemLinkType(SynchronizationContext context, CancellationToken cancellationToken)
        {
            if (context.SyncProfile.SubtaskSyncDirection == (int)SynchronizationDirection.None) return null;

            return context.TfsConnector.GetLinkTypesSource()
                .GetLinkTypesForSubtasks(cancellationToken)
                .Filter(linkType => string.Equals(linkType.ReferenceName, context.SyncProfile.TfsLinkTypeForSubtasks, StringComparison.Ordinal))
                .FirstOrDefault();
        }

        public async Task<IItem> GetParentIfMappedAsSubtask(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Only items that the profile maps as subtasks are looked up. A parent that cannot be
            // found is logged and reported as null, and any other exception from the lookup
            // propagates.
            if (!context.SynchronizationProfile.IsWorkItemMappedAsSubtask(workItem)) return null;

            IItem parent = null;
            try
            {
                parent = await GetParentWorkItemWithoutSingleLevelCheck(workItem, context, cancellationToken);
            }
            catch (ItemNotFoundException e)
            {
                Log.Warn($"Cannot open parent work item of #{workItem.Id}", e);
            }

            return parent;
        }

        public async Task<IItem> GetParentWorkItemWithoutSingleLevelCheck(IItem workItem,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            var subtaskTfsWorkItemLinkType = GetSubtaskTfsWorkItemLinkType(context, cancellationToken);
            if (subtaskTfsWorkItemLinkType == null)
            {
                return null;
            }
            // If several parent links exist, the first in collection order wins; LinkToParentAsync
            // is what trims them down to one.
            var parentLink = workItem.ItemsLinkCollection.ItemsLinks.FirstOrDefault(link => SubtaskParentPredicate(link, subtaskTfsWorkItemLinkType.ReferenceName));

            if (parentLink == null) return null;

            // Loads the parent by id from the items source. An ItemNotFoundException thrown here
            // is caught by GetParentIfMappedAsSubtask.
            return await context.TfsConnector
                .GetItemsSource()
                .GetItem (parentLink.DestinationItemId, cancellationToken)
                .ConfigureAwait(false);
        }

        public JToken GetParentIfMappedAsSubtask(JToken subtask, SyncProfile syncProfile)
        {
            // The issue JSON must contain fields.issuetype.subtask, and an issue that is not a
            // subtask has no parent to fetch.
            if (!subtask["fields"]["issuetype"]["subtask"].Value<bool>())
            {
                return null;
            }
            // The null-conditional lets a subtask with no parent or no parent key return null with
            // a warning instead of failing on the indexers below.
            if (subtask["fields"]["parent"]?.SelectToken("key") == null)
            {
                Log.Warn("Subtask without parent found!");
                return null;
            }

            var parentKey = subtask["fields"]["parent"]["key"].Value<string>();
            // Fetches the full parent issue using the same sync profile as the subtask.
            return _jiraService.GetIssue(parentKey, syncProfile);
        }

        public async Task LinkToParentAsync(IItem workItem, IItem parentWorkItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            await subTaskLinks.LinkToParentAsync(workItem, parentWorkItem, GetSubtaskTfsWorkItemLinkType(context, cancellationToken), context, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes every parent link of the subtask type, whatever its target, then saves by
        /// blocking on SaveAsync. When no such link exists, the item is not saved.
        /// </summary>
        public void UnlinkFromParent(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var subtaskTfsWorkItemLinkType = GetSubtaskTfsWorkItemLinkType(context, cancellationToken);
            if (subtaskTfsWorkItemLinkType == null)
                return;

            var linksToRemove = workItem.ItemsLinkCollection.ItemsLinks
                .Where(link => SubtaskParentPredicate(link, subtaskTfsWorkItemLinkType.ReferenceName))
                .ToList();

            foreach (var link in linksToRemove)
            {
                workItem.ItemsLinkCollection.Remove(link);
            }

            if (linksToRemove.Count > 0)
                context.TfsConnector.GetItemsSink().SaveAsync(workItem, cancellationToken).SynchronouslyGetResult();
        }

        private bool SubtaskParentPredicate(IItemsLink link, string parentMappingReferenceName)
        {
            return link.LinkType.Equals(parentMappingReferenceName) &&
                   link.IsReversedDirection;
        }
    }
}
