/*
 * Builds IssueWorkItemPair objects for the Jira issues and TFS work items that the synchronization
 * service reports as marked for forced synchronization. Every pair is bound to the context, Jira
 * service and analytics given at construction, and is flagged as forced by passing true.
 */
using Newtonsoft.Json.Linq;
using ZaldaLor.Synchronizer.Services;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZaldaLor.Synchronizer.Analytics;
using ZaldaLor.Synchronizer.Connectors.Generic.Models;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class ForcedSynchronization
    {
        private readonly SynchronizationService synchronizationService;
        private readonly SynchronizationContext context;
        private readonly IJiraService jiraService;
        private readonly IAnalytics analytics;

        public ForcedSynchronization(SynchronizationService synchronizationService, SynchronizationContext context, IJiraService jiraService, IAnalytics analytics)
        {
            this.synchronizationService = synchronizationService;
            this.context = context;
            this.jiraService = jiraService;
            this.analytics = analytics;
        }

        public IEnumerable<IssueWorkItemPair> GetIssuesMarkedForForcedSynchronization(CancellationToken cancellationToken)
        {
            // The service is queried when this method is called, but Select is deferred. Pairs are
            // built only when the result is enumerated, and enumerating it twice builds new pair
            // objects each time.
            return synchronizationService.GetIssuesMarkedForForcedSynchronization(context)
                .Select(issue => new IssueWorkItemPair(context, issue, jiraService, analytics, true, cancellationToken));
        }

        public IEnumerable<IssueWorkItemPair> GetWorkItemsMarkedForForcedSynchronization(
            CancellationToken cancellationToken)
        {
            // Has the same shape as the issue path, except that the cancellation token is also
            // passed to the service query.
            return synchronizationService.GetWorkItemsMarkedForForcedSynchronization(context, cancellationToken)
                .Select(wi => new IssueWorkItemPair(context, wi, jiraService, analytics, true, cancellationToken));
        }
    }
}
