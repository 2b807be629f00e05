/*
 * Lazily filters a work item's links, keeping only those whose other end can be loaded, lies in
 * the same TFS project and, when hierarchy sync is on, is not a hierarchy link. Each link triggers
 * a blocking fetch of the linked work item. A link whose fetch fails with a VSS unauthorized or
 * service exception is dropped with a debug log, while other exceptions reach the caller during
 * enumeration.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Extensions;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.LinksFilter
{
    public class TfsLinksFilter : ITfsLinksFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsLinksFilter));

        /// <summary>
        /// Because this is an iterator, nothing runs until the result is enumerated, and each new
        /// enumeration fetches the linked work items again.
        /// </summary>
        public IEnumerable<ItemsLink> Filter(IItem workItem, IEnumerable<ItemsLink> links,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            foreach (var link in links)
            {
                IItem otherWorkItem = null;
                try
                {
                    // Given this work item's id, OtherEndOfTfsLink returns the id at the link's
                    // opposite end, which is the item fetched next.
                    var linkedWorkItemId = link.OtherEndOfTfsLink(workItem.Id);
                    otherWorkItem = context.TfsConnector.GetItemsSource().GetItem(linkedWorkItemId, cancellationToken)
                        .SynchronouslyGetResult();
                }
                catch (Microsoft.VisualStudio.Services.Common.VssUnauthorizedException vssUnauthorizedException)
                {
                    Log.Debug($"Skipping link {link} - no access to the work item being linked ({vssUnauthorizedException.GetType().Name}: {vssUnauthorizedException.Message})");
                }
                catch (Microsoft.VisualStudio.Services.Common.VssServiceException vssServiceException)
                {
                    Log.Debug($"Skipping link {link} - no access to the work item being linked ({vssServiceException.GetType().Name}: {vssServiceException.Message})");
                }

                // otherWorkItem is still null after a caught fetch failure, so such a link is
                // dropped without a further log entry.
                if (otherWorkItem != null)
                {
                    if (AreFromTheSameProject(workItem, otherWorkItem))
                    {
                        if (IsNotUsedByHierarchy(link, context.SynchronizationProfile))
                        {
                            yield return link;
                        }
                    }
                    else
                    {
                        Log.Debug($"Skipping link {link} - work items #{workItem.Id} and #{otherWorkItem.Id} are form different projects");
                    }
                }
            }
        }

        private bool IsNotUsedByHierarchy(ItemsLink link, SynchronizationProfile synchronizationProfile)
        {
            // When hierarchy sync is on, a link is dropped if its Jira link type equals the
            // profile's hierarchy type or its TFS link type is exactly System.LinkTypes.Hierarchy,
            // compared case-sensitively. When it is off, every same-project link passes.
            if (synchronizationProfile.HierarchySyncIsOn)
            {
                // link is not a hierarchy
                return synchronizationProfile.HierarchyJiraLinkType != link.JiraLinkType &&
                    !link.TfsLinkType.Equals("System.LinkTypes.Hierarchy");
            }
            return true;
        }

        private bool AreFromTheSameProject(IItem workItem1, IItem workItem2)
        {
            // Project ids are compared ignoring case here, unlike the case-sensitive project check
            // in InitialSynchronizationPairSynchronizer.
            return string.Equals(workItem1.Project.Id, workItem2.Project.Id, StringComparison.OrdinalIgnoreCase);
        }
    }
}
