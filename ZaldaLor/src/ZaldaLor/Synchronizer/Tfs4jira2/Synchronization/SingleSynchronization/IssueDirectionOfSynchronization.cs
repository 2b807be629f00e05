/*
 * Decides, for one issue and work item pair, whether Jira is the newer side. It delegates the
 * comparison to the synchronization service and wraps that service's SynchronizationException
 * together with the pair.
 */
using ZaldaLor.Synchronizer.Domain.Entity;
using ZaldaLor.Synchronizer.Exceptions;
using ZaldaLor.Synchronizer.Services;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class IssueDirectionOfSynchronization
    {
        private readonly SynchronizationService synchronizationService;

        public IssueDirectionOfSynchronization(SynchronizationService synchronizationService)
        {
            this.synchronizationService = synchronizationService;
        }

        public bool NewerInJira(IssueWorkItemPair pair, SynchronizationContext context)
        {
            try
            {
                // An empty work item id means there is no TFS side yet, so the result is true and
                // the service is not consulted. Otherwise only the JiraToTfs direction counts as
                // newer in Jira.
                return string.IsNullOrEmpty(pair.WorkItemId) || synchronizationService.GetSynchronizationDirection(pair.Issue, pair.TfsWorkItem, context, pair.IsMarkedForForcedSynchronization) == SynchronizationDirection.JiraToTfs;
            }
            catch (SynchronizationException e)
            {
                throw new SyncPairSynchronizationException(pair, e);
            }
        }
    }
}
