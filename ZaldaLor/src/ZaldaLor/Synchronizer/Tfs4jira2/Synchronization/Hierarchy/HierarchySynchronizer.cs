/*
 * Applies hierarchy synchronization to one Jira issue / TFS work item pair by handing it to one of
 * two injected directional synchronizers, picked by the requested direction. The pair passed in is
 * returned as is, so this step only has side effects and never swaps in new issue or work item
 * objects.
 */
using log4net;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Model;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Hierarchy
{
    public class HierarchySynchronizer : ISynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HierarchySynchronizer));
        private readonly IDirectionalHierarchySynchronizer jiraToTfsHierarchySynchronizer;

        private readonly IDirectionalHierarchySynchronizer tfsToJiraHierarchySynchronizer;

        public HierarchySynchronizer(IDirectionalHierarchySynchronizer jiraToTfsHierarchySynchronizer,
            IDirectionalHierarchySynchronizer tfsToJiraHierarchySynchronizer)
        {
            this.jiraToTfsHierarchySynchronizer = jiraToTfsHierarchySynchronizer;
            this.tfsToJiraHierarchySynchronizer = tfsToJiraHierarchySynchronizer;
        }

        /// <summary>
        /// Every path that does not throw returns the same input tuple, so a caller chaining
        /// synchronization steps keeps the same issue and work item references.
        /// </summary>
        public async Task<System.Tuple<IJiraIssue, IItem>> Synchronize(System.Tuple<IJiraIssue, IItem> pairToSynchronize,
            SynchronizationDirection synchronizationDirection, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            var jiraIssue = pairToSynchronize.Item1;
            var workItem = pairToSynchronize.Item2;
            Log.Debug($"Hierarchy synchronization started ({synchronizationDirection}) between Jira issue {jiraIssue.Key} and TFS work item #{workItem.Id}");
            // A subtask issue leaves the pair untouched, and neither directional synchronizer is
            // called for it.
            if (jiraIssue.IsSubtask)
            {
                Log.Debug($"Skipping hierarchy synchronization, because Jira issue {jiraIssue} is a subtask");
                return pairToSynchronize;
            }

            // A direction other than the two handled values, such as Unknown, matches no case, so
            // nothing is synchronized but the end is still logged.
            switch (synchronizationDirection)
            {
                case SynchronizationDirection.JiraToTfs:
                    // Both directional synchronizers take the work item before the issue, the
                    // reverse of the tuple's order.
                    await jiraToTfsHierarchySynchronizer.Synchronize(workItem, jiraIssue, context, cancellationToken).ConfigureAwait(false);
                    break;
                case SynchronizationDirection.TfsToJira:
                    await tfsToJiraHierarchySynchronizer.Synchronize(workItem, jiraIssue, context, cancellationToken).ConfigureAwait(false);
                    break;
            }
            Log.Debug("Hierarchy synchronization ended");
            return pairToSynchronize;
        }
    }
}
